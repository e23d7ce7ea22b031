/*
 * Exposes the current package update status. The Changed event carries no status value, so
 * handlers must read Status themselves.
 */
using System;

namespace ZalreLia.Services.Updates;

/// <summary>
/// 最新MSIXを準備する要求とVelopack更新案内が衝突しない状態境界を表す。
/// </summary>
internal interface IPackageUpdateStatusSource
{
    PackageUpdateStatus Status { get; }

    event EventHandler? Changed;
}
