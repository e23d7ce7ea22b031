/*
 * Gives package update progress fixed values. Hidden is zero, so an unset field reads as Hidden.
 */
namespace ZalreLia.Services.Updates;

internal enum PackageUpdateStatus
{
    Hidden = 0,
    Preparing = 1,
    Ready = 2,
}
