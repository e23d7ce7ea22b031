/*
 * Checks the two history export formats. CSV fields are built by CsvField.Join, and a Word summary
 * is written by SummaryExporter, then reopened with the Open XML SDK to validate it and inspect
 * its first paragraph.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalreLia.Infrastructure.Export;
using Xunit;

namespace FenveRix.Tests.History;

public class HistoryExportTests
{
    [Fact]
    public void CsvCellsAreQuotedAndFormulasNeutralised()
    {
        // Every field is quoted and inner quotes are doubled. A field starting with =, or with +
        // after spaces, gets a leading apostrophe while its spaces are kept.
        Assert.Equal("\"'=SUM(A1)\",\"a\"\"b\",\"'  +1\"", CsvField.Join("=SUM(A1)", "a\"b", "  +1"));
    }

    [Fact]
    public void SummaryWordHeadingsAreBoldInAValidDocument()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            SummaryExporter.WriteWord([new SummaryExportEntry("Aiko", new DateTime(2026, 1, 2, 3, 4, 5), "• one")], path);
            using var document = WordprocessingDocument.Open(path, false);
            Assert.Empty(new OpenXmlValidator().Validate(document));
            var heading = document.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().First();
            Assert.NotNull(heading.GetFirstChild<Run>()!.RunProperties?.Bold);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
