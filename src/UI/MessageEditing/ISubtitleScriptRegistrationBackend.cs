/*
 * Stores subtitle script lines and the script matcher state. The two save calls are async and
 * return a bool, while Delete returns its bool synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalreLia.Speech.AlternativeText;

namespace ZalreLia.UI.MessageEditing;

/// <summary>
/// 字幕台本の登録と照合状態の保存を提供する。
/// </summary>
internal interface ISubtitleScriptRegistrationBackend
{
    Task<bool> SaveAsync(IReadOnlyList<string> lines);
    ScriptMatcherState GetState();
    Task<bool> SaveStateAsync(ScriptMatcherState state);
    bool Delete();
}
