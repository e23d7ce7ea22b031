/*
 * Exports one meeting's speech records to a file the user picks. SubmitAsync checks the network
 * and the session token first. LoadRecordsAsync then fetches the records on a worker thread, and
 * NormalizeExportRecords drops nulls, type-6 records and repeated ids. The meeting name has its
 * square brackets swapped for full-width ones and goes into both the default file name and the
 * exported content. The checked radio button picks one of four writers, and each asks for a path
 * through SelectOutputFile before writing through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Export;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;
using Wpf.Ui.Controls;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace ZalreLia.Controls;

public partial class CExportBox : AsyncFormContentDialog
{
    /// <summary>
    /// Serves as the owner of the save dialog, and as the fallback owner of the proxy popup when
    /// NotificationOwner is null.
    /// </summary>
    private readonly Window ownerWindow;
    private readonly int meetingId;
    private readonly string meetingName;

    public CExportBox(ContentDialogHost dialogHost, Window ownerWindow, int meetingId, string meetingName)
        : base(dialogHost)
    {
        this.ownerWindow = ownerWindow;
        this.meetingId = meetingId;
        this.meetingName = meetingName;
        InitializeComponent();
    }

    /// <summary>
    /// Opens this dialog through FormDialogPresenter; the export work happens in SubmitAsync.
    /// </summary>
    public async Task ShowSettingAsync()
    {
        await FormDialogPresenter.ShowAsync(this);
    }

    /// <summary>
    /// Checks run cheapest first (network, then token), so no request is sent when either fails.
    /// Every early exit returns false, and so does cancelling the save dialog.
    /// </summary>
    protected override async Task<bool> SubmitAsync()
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            ShowError(MessageDefault.NetworkDisconnect);
            return false;
        }

        var mainWindow = MainWindow.Instance;
        // Without a session token the dialog is hidden before the timeout alert opens on the main
        // window.
        if (!TokenEx.HasSessionToken())
        {
            Hide(ContentDialogResult.None);
            mainWindow.OpenAlertTimeout();
            return false;
        }

        var records = await LoadRecordsAsync(mainWindow);
        // Both null (request failed) and an empty list end here; LoadRecordsAsync has already
        // shown the error.
        if (records == null || records.Count == 0)
            return false;

        // For example, "Q[1]" becomes "Q【1】". The result is used in the default file name and in
        // every exported row or heading.
        var safeMeetingName = meetingName.Replace("[", "【").Replace("]", "】");

        // Buttons are tested in a fixed order, so the first checked one wins. If none is checked,
        // the method returns false.
        if (CSVButton.IsChecked == true)
            return await ExportCsvAsync(safeMeetingName, records);

        if (ExcelButton.IsChecked == true)
            return await ExportExcelAsync(safeMeetingName, records);

        if (TXTButton.IsChecked == true)
            return await ExportTextAsync(safeMeetingName, records);

        if (WordButton.IsChecked == true)
            return await ExportWordAsync(safeMeetingName, records);

        return false;
    }

    protected override void ShowUnexpectedError()
    {
        ShowError(MessageDefault.CommonMessage);
    }

    /// <summary>
    /// Returns null when the request fails and an empty list when nothing survives normalization.
    /// Both cases show an error before returning.
    /// </summary>
    private async Task<List<GetRemarkListWithTranslationModel.Remark>?> LoadRecordsAsync(MainWindow mainWindow)
    {
        // The call inside is synchronous, so Task.Run keeps it off the UI thread while the dialog
        // waits.
        var result = await Task.Run(() =>
        {
            var authenticatedHeaders = AuthenticatedRequestHeaders.Create(AppContext.User);
            // The meeting id and -1 fill the two placeholders of the request template.
            return mainWindow.ApiContext.GetRemarkListWithTranslation.PostWithHeaderCall(
                authenticatedHeaders,
                "\"id\":{0},\"page\":{1}",
                meetingId,
                -1);
        });

        // Proxy authentication gets its own popup instead of the generic error path.
        if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            PopupHelper.ShowProxyAuthenticationRequiredMessage((NotificationOwner ?? ownerWindow)!);
            return null;
        }

        if (result.StatusCode != HttpStatusCode.OK)
        {
            ClsLog.Error(result.StatusCode);
            // A server message is shown only if it is one of the known response messages; any
            // other text is replaced by the common message.
            var message = MessageDefault.ResponseMessages.Contains(result.Message)
                ? result.Message
                : MessageDefault.CommonMessage;
            ShowError(message);
            return null;
        }

        var normalizedRecords = NormalizeExportRecords(result.Data?.remarks);
        if (normalizedRecords.Count == 0)
            ShowError(MessageDefault.CommonMessage);

        return normalizedRecords;
    }

    private async Task<bool> ExportCsvAsync(string name, List<GetRemarkListWithTranslationModel.Remark> records)
    {
        var fileName = SelectOutputFile("csv", "CSV(*.csv)|*.csv", name);
        if (fileName == null)
            return false;

        var csvContent = new System.Text.StringBuilder();
        csvContent.AppendLine(CsvField.Join(
            Properties.Resources.MeetingName,
            Properties.Resources.DateTime,
            Properties.Resources.Account,
            Properties.Resources.Speaker,
            Properties.Resources.Speech,
            Properties.Resources.Translation));

        foreach (var remark in records)
        {
            // Custom formats treat "/" and ":" as the current culture's separators, so the
            // timestamp text follows the culture. A value Convert.ToDateTime cannot parse throws
            // here, before any file is written.
            csvContent.AppendLine(CsvField.Join(
                name,
                Convert.ToDateTime(remark.speeched_at).ToString("yyyy/MM/dd HH:mm:ss"),
                remark.user_name,
                remark.diarization,
                remark.content,
                remark.second_content));
        }

        // Encoding.UTF8 makes WriteAllText write a byte-order mark ahead of the text.
        await Task.Run(() => System.IO.File.WriteAllText(fileName, csvContent.ToString(), System.Text.Encoding.UTF8));
        return true;
    }

    private async Task<bool> ExportExcelAsync(string name, List<GetRemarkListWithTranslationModel.Remark> records)
    {
        var fileName = SelectOutputFile("xlsx", "Excel(*.xlsx)|*.xlsx", name);
        if (fileName == null)
            return false;

        var headers = new[]
        {
            Properties.Resources.MeetingName,
            Properties.Resources.DateTime,
            Properties.Resources.Account,
            Properties.Resources.Speaker,
            Properties.Resources.Speech,
            Properties.Resources.Translation
        };

        // Rows are built in the same column order as the headers and hold plain strings only.
        var rows = records.Select(item => new[]
        {
            name,
            Convert.ToDateTime(item.speeched_at).ToString("yyyy/MM/dd HH:mm:ss"),
            item.user_name,
            item.diarization,
            item.content,
            item.second_content
        }).ToArray();

        // Writes one worksheet named "Meeting".
        await Task.Run(() => ExcelTextExporter.Write(fileName, "Meeting", headers, rows, true));
        return true;
    }

    private async Task<bool> ExportTextAsync(string name, List<GetRemarkListWithTranslationModel.Remark> records)
    {
        var fileName = SelectOutputFile("txt", "Text files (*.txt)|*.txt", name);
        if (fileName == null)
            return false;

        // Layout is a meeting-name line and a blank line. Each record then gets a timestamped
        // speaker line, an indented translation line only when second_content has visible text,
        // and a blank separator.
        var content = new System.Text.StringBuilder();
        content.AppendLine($"{Properties.Resources.MeetingName}: {name}");
        content.AppendLine();

        foreach (var remark in records)
        {
            content.AppendLine($"[{Convert.ToDateTime(remark.speeched_at):yyyy/MM/dd HH:mm:ss}] {remark.user_name} ({remark.diarization}): {remark.content}");
            if (!string.IsNullOrWhiteSpace(remark.second_content))
                content.AppendLine($"    {Properties.Resources.Translation}: {remark.second_content}");
            content.AppendLine();
        }

        await Task.Run(() => System.IO.File.WriteAllText(fileName, content.ToString(), System.Text.Encoding.UTF8));
        return true;
    }

    private async Task<bool> ExportWordAsync(string name, List<GetRemarkListWithTranslationModel.Remark> records)
    {
        var fileName = SelectOutputFile("docx", "Word Document (*.docx)|*.docx", name);
        if (fileName == null)
            return false;

        // The whole document, not just the file write, is built on the worker thread.
        await Task.Run(() => WriteWordDocument(fileName, name, records));
        return true;
    }

    private string? SelectOutputFile(string extension, string filter, string name)
    {
        // The default name is the meeting name plus a minute-precision timestamp. DefaultExt is
        // appended when the user types a name without an extension.
        var dialog = new SaveFileDialog
        {
            DefaultExt = extension,
            Filter = filter,
            FileName = $"{name}_{DateTime.Now:yyyyMMdd_HHmm}"
        };

        return dialog.ShowDialog(ownerWindow) == true ? dialog.FileName : null;
    }

    private static void WriteWordDocument(string fileName, string name, List<GetRemarkListWithTranslationModel.Remark> records)
    {
        // Disposing the document at the end of the method saves and closes the package.
        using var wordDocument = WordprocessingDocument.Create(fileName, WordprocessingDocumentType.Document);
        var mainPart = wordDocument.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        // Body was assigned on the previous line, so it cannot be null here.
        var body = mainPart.Document.Body!;

        body.Append(new Paragraph(
            new Run(new RunProperties(new Bold()), new Text($"{Properties.Resources.MeetingName}: {name}") { Space = SpaceProcessingModeValues.Preserve })
        )
        {
            // SpacingBetweenLines.After is in twentieths of a point, so 200, 120 and 60 give 10pt,
            // 6pt and 3pt gaps.
            ParagraphProperties = new ParagraphProperties(
                new SpacingBetweenLines { After = "200" }
            )
        });

        body.Append(new Paragraph(
            new Run(new RunProperties(new Bold()), new Text($"{Properties.Resources.DateTime}  {Properties.Resources.Account}  {Properties.Resources.Speaker}")))
        {
            ParagraphProperties = new ParagraphProperties(
                new SpacingBetweenLines { After = "120" }
            )
        });

        foreach (var remark in records)
        {
            body.Append(new Paragraph(
                new Run(new RunProperties(new Bold()), new Text($"{Convert.ToDateTime(remark.speeched_at):yyyy/MM/dd HH:mm:ss}  {remark.user_name} ({remark.diarization}):") { Space = SpaceProcessingModeValues.Preserve })
            )
            {
                ParagraphProperties = new ParagraphProperties(
                    new SpacingBetweenLines { After = "60" }
                )
            });

            // A record with blank content still gets its bold speaker line but no content
            // paragraph.
            if (!string.IsNullOrWhiteSpace(remark.content))
            {
                body.Append(new Paragraph(
                    new Run(new Text(remark.content) { Space = SpaceProcessingModeValues.Preserve })
                )
                {
                    ParagraphProperties = new ParagraphProperties(
                        new SpacingBetweenLines { After = "60" }
                    )
                });
            }

            if (!string.IsNullOrWhiteSpace(remark.second_content))
            {
                body.Append(new Paragraph(
                    new Run(new Text($"{Properties.Resources.Translation}: {remark.second_content}") { Space = SpaceProcessingModeValues.Preserve })
                )
                {
                    ParagraphProperties = new ParagraphProperties(
                        new SpacingBetweenLines { After = "200" }
                    )
                });
            }
            else
            {
                // Without a translation, an empty paragraph with a 6pt gap separates this record
                // from the next. With a translation, that paragraph's 10pt gap does the job.
                body.Append(new Paragraph
                {
                    ParagraphProperties = new ParagraphProperties(
                        new SpacingBetweenLines { After = "120" }
                    )
                });
            }
        }
    }

    private static List<GetRemarkListWithTranslationModel.Remark> NormalizeExportRecords(List<GetRemarkListWithTranslationModel.Remark>? records)
    {
        if (records == null || records.Count == 0)
            return [];

        var normalized = new List<GetRemarkListWithTranslationModel.Remark>(records.Count);
        var seenIds = new HashSet<int>();

        // Walking the list backwards keeps the last occurrence of each id and also reverses the
        // order. For example, A(id 1), B(id 2), C(id 1) yields C, B.
        foreach (var remark in records.AsEnumerable().Reverse())
        {
            // HashSet.Add returns false for an id already taken, and that skips the duplicate.
            if (remark == null || remark.remark_type == AppConfig.REMARK_TYPE_IMAGE || !seenIds.Add(remark.id))
                continue;

            normalized.Add(remark);
        }

        return normalized;
    }

    private void ShowError(string message)
    {
        ShowNotification(message);
    }
}
