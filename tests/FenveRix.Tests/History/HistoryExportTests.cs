using DocumentFormat.OpenXml.Packaging;
using ZalreLia.Controls;
using ZalreLia.Infrastructure.Export;
using Xunit;
using Remark = ZalreLia.Models.GetRemarkListWithTranslationModel.Remark;

namespace FenveRix.Tests.History;

public class HistoryExportTests
{
    private static Remark R(int id, string content, int type = 0, string translation = "")
        => new() { id = id, remark_type = type, content = content, second_content = translation, user_name = "Ann", diarization = "A", speeched_at = "2024-05-01 10:00:00" };

    [Fact]
    public void RecordsDropImagesAndRepeatedIdsAndAreReversed()
    {
        var records = CExportRecords.NormalizeExportRecords([R(1, "first"), R(2, "image", type: 6), null!, R(3, "third"), R(1, "edited")]);

        Assert.Equal(["edited", "third"], records.Select(r => r.content));
        Assert.Empty(CExportRecords.NormalizeExportRecords(null));
    }

    [Fact]
    public void CsvCellsAreQuotedAndFormulasNeutralised()
    {
        Assert.Equal("\"'=SUM(A1)\",\"a\"\"b\",\"'  +1\"", CsvField.Join("=SUM(A1)", "a\"b", "  +1"));
    }

    [Fact]
    public void WordDocumentHoldsEachRemarkAndOnlyPresentTranslations()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            CExportRecords.WriteWordDocument(path, "Weekly", [R(1, "hello", translation: "bonjour"), R(2, "  ")]);

            using var document = WordprocessingDocument.Open(path, false);
            var paragraphs = document.MainDocumentPart!.Document!.Body!.ChildElements.Select(p => p.InnerText).ToList();
            // title, column line, then per remark: speaker line, content, translation or a blank separator
            Assert.Equal(7, paragraphs.Count);
            Assert.EndsWith("Weekly", paragraphs[0]);
            Assert.Equal("hello", paragraphs[3]);
            Assert.EndsWith(": bonjour", paragraphs[4]);
            Assert.EndsWith("Ann (A):", paragraphs[5]);
            Assert.Equal("", paragraphs[6]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
