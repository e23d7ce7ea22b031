/*
 * One AI summary as the summary exporters write it: who it belongs to, when, and its text.
 */
namespace ZalreLia.Infrastructure.Export;

internal sealed record SummaryExportEntry(string UserName, DateTime DateTime, string Summary);
