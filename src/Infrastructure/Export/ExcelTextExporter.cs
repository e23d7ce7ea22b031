/*
 * Writes one worksheet of plain text cells to an .xlsx file: a header row, then one row per entry.
 * Every cell is an inline string, so a value such as =SUM(A1) stays text and is never evaluated.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ZalreLia.Infrastructure.Export;

internal static class ExcelTextExporter
{
    /// <summary>
    /// autoFilter adds filter buttons to the header row over all written rows. An existing file at
    /// path is replaced.
    /// </summary>
    public static void Write(string path, string sheetName, string[] headers, IReadOnlyList<string[]> rows, bool autoFilter)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        worksheetPart.Worksheet = new Worksheet(sheetData);

        sheetData.Append(CreateRow(1, headers));
        for (var i = 0; i < rows.Count; i++) sheetData.Append(CreateRow((uint)i + 2, rows[i]));

        if (autoFilter && headers.Length > 0)
            worksheetPart.Worksheet.Append(new AutoFilter { Reference = $"A1:{ColumnName(headers.Length - 1)}{rows.Count + 1}" });

        workbookPart.Workbook.AppendChild(new Sheets(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = sheetName,
        }));
    }

    private static Row CreateRow(uint index, string[] values)
    {
        var row = new Row { RowIndex = index };
        for (var column = 0; column < values.Length; column++)
        {
            row.Append(new Cell
            {
                CellReference = ColumnName(column) + index,
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(values[column] ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }),
            });
        }
        return row;
    }

    /// <summary>0 gives A, 25 gives Z and 26 gives AA.</summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }
}
