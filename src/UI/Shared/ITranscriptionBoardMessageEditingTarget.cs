/*
 * Gives message editing the board's messages, its font size and speaker relabelling. It inherits
 * dialog ordering, so editors can lower the board while a dialog is open.
 */
using System.Collections.Generic;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

/// <summary>
/// 発話単位の編集に必要なボード固有状態と話者名更新処理を参照する。
/// </summary>
internal interface ITranscriptionBoardMessageEditingTarget : ITranscriptionBoardDialogHost
{
    IList<DisplayMessage> Messages { get; }
    double MessageFontSize { get; }

    void EditSpeakerLabel(string beforeLabel, string editedLabel, string remarkId);
}
