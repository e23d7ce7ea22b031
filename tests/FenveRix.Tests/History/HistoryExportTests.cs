using ZalreLia.Infrastructure.Export;
using Xunit;

namespace FenveRix.Tests.History;

public class HistoryExportTests
{
    [Fact]
    public void CsvCellsAreQuotedAndFormulasNeutralised()
    {
        Assert.Equal("\"'=SUM(A1)\",\"a\"\"b\",\"'  +1\"", CsvField.Join("=SUM(A1)", "a\"b", "  +1"));
    }
}
