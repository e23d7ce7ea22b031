/*
 * Turns a list of summary entries (user name, time stamp and summary text) into one file per call,
 * in CSV, plain text, SRT subtitle, spreadsheet or DOCX form. Each writer walks the list once in
 * the given order, formats the time stamp itself and writes the result to the path. The methods
 * share no state and can be called in any order. Any exception inside a writer goes to
 * ClsLog.Error and is not rethrown, so the caller cannot tell whether the file was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Infrastructure.Export;

/// <summary>
/// 要約をエクスポートします。
/// </summary>
internal static class SummaryExporter
{
    /// <summary>CSV 形式で書き出します。</summary>
    public static void WriteCsv(IReadOnlyList<SummaryExportEntry> list, string filePath)
    {
        try
        {
            StringBuilder stringWriter = new StringBuilder();
            // The header row is written even for an empty list, so an empty input gives a file
            // with only this line.
            stringWriter.AppendLine("UserName,DateTime,Summary");
            foreach (SummaryExportEntry item in list)
            {
                // All three fields, including the formatted time, go through CsvField.Quote before
                // being joined, so any escaping of commas or line breaks in a summary depends on
                // that helper.
                stringWriter.AppendLine(string.Join(",", new object[3]
                {
                    CsvField.Quote(item.UserName),
                    CsvField.Quote($"{item.DateTime:yyyy/MM/dd HH:mm:ss}"),
                    CsvField.Quote(item.Summary)
                }));
            }

            // Encoding.UTF8 writes a byte order mark ahead of the text.
            File.WriteAllText(filePath, stringWriter.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>テキスト形式で書き出します。</summary>
    public static void WriteText(IReadOnlyList<SummaryExportEntry> list, string filePath)
    {
        try
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (SummaryExportEntry item in list)
            {
                // In a custom format the slashes and colons are replaced by the current culture's
                // date and time separators, so the output can differ between machines.
                stringBuilder.AppendLine($"{item.DateTime:yyyy/MM/dd HH:mm:ss} {item.UserName}:");
                stringBuilder.AppendLine(item.Summary);
                stringBuilder.AppendLine();
            }

            File.WriteAllText(filePath, stringBuilder.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>SRT 形式で書き出します。</summary>
    public static void WriteSrt(IReadOnlyList<SummaryExportEntry> list, string filePath)
    {
        try
        {
            StringBuilder stringBuilder = new StringBuilder();
            // SRT cue numbers start at 1 and rise by one per entry.
            int num = 1;
            foreach (SummaryExportEntry item in list)
            {
                stringBuilder.AppendLine(num.ToString());
                // Only the clock time is written, with milliseconds after a comma as SRT requires,
                // and each cue lasts a fixed five seconds: an entry at 14:03:07.250 gives
                // 14:03:07,250 --> 14:03:12,250.
                stringBuilder.AppendLine($"{item.DateTime:HH:mm:ss,fff} --> {item.DateTime.AddSeconds(5.0):HH:mm:ss,fff}");
                stringBuilder.AppendLine(item.Summary);
                stringBuilder.AppendLine();
                num++;
            }

            File.WriteAllText(filePath, stringBuilder.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>Excel 形式で書き出します。</summary>
    public static void WriteExcel(IReadOnlyList<SummaryExportEntry> list, string filePath)
    {
        try
        {
            // The time stamp is formatted to text here, so it is handed over as a string like the
            // other two columns.
            string[] headers = new string[3] { "UserName", "DateTime", "Summary" };
            List<string[]> list2 = new List<string[]>(list.Count);
            foreach (SummaryExportEntry item in list)
            {
                list2.Add(new string[3]
                {
                    item.UserName,
                    item.DateTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    item.Summary
                });
            }

            ExcelTextExporter.Write(filePath, "Summary", headers, list2, false);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>Word(DOCX)形式で書き出します。</summary>
    public static void WriteWord(IReadOnlyList<SummaryExportEntry> list, string filePath)
    {
        try
        {
            using DocumentFormat.OpenXml.Packaging.WordprocessingDocument wordprocessingDocument = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            // The using declaration above disposes the package at the end of the try block, which
            // is when it is saved to disk.
            DocumentFormat.OpenXml.Packaging.MainDocumentPart documentPart = wordprocessingDocument.AddMainDocumentPart();
            documentPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body());
            DocumentFormat.OpenXml.Wordprocessing.Body body = documentPart.Document.Body;
            foreach (SummaryExportEntry item in list)
            {
                // Each entry begins with one heading paragraph of time and user name.
                // SpacingBetweenLines.After is in twentieths of a point, so 100 leaves 5 pt below
                // it and 200 leaves 10 pt below each bullet line.
                DocumentFormat.OpenXml.Wordprocessing.Paragraph openXmlElement = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(new DocumentFormat.OpenXml.Wordprocessing.Bold()), new DocumentFormat.OpenXml.Wordprocessing.Text($"{item.DateTime:yyyy/MM/dd HH:mm:ss} {item.UserName}:")))
                {
                    ParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
                    {
                        After = "100"
                    })
                };
                body.Append(openXmlElement);
                // A null or whitespace-only summary leaves only the heading for that entry.
                if (string.IsNullOrWhiteSpace(item.Summary))
                {
                    continue;
                }

                // The summary is cut at every bullet character, and each non-empty trimmed piece
                // becomes its own paragraph with a fresh bullet: "• A • B" splits into "", " A ",
                // " B " and yields "• A" and "• B".
                string[] array = item.Summary.Split('•');
                for (int i = 0; i < array.Length; i++)
                {
                    string text = array[i].Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        DocumentFormat.OpenXml.Wordprocessing.Paragraph openXmlElement2 = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("• " + text)))
                        {
                            ParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
                            {
                                After = "200"
                            })
                        };
                        body.Append(openXmlElement2);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}
