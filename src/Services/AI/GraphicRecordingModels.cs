/*
 * Builds the drawing request for a meeting-summary image from caption remarks. The transcript
 * drops blank remarks and joins the rest into Text. Given an earlier transcript, it compares
 * remarks by Id and returns the added, corrected and removed texts as JSON. Create sends that diff
 * with the previous image only in Append mode, and otherwise sends the full text.
 */
namespace ZalreLia.Services.AI;

using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

internal sealed record GraphicRecordingRequest(
    string Text,
    bool Portrait,
    bool Dark,
    string Style,
    byte[]? PreviousImage = null,
    bool Resummarize = false,
    string? CurrentTranscript = null)
{
    internal static GraphicRecordingRequest Create(
        GraphicRecordingTranscript transcript,
        GraphicRecordingTranscript? previousTranscript,
        byte[]? previousImage,
        GraphicRecordingUpdateMode mode,
        bool portrait,
        bool dark,
        string style)
    {
        // Append mode falls back to a full-text request when either the previous image or the
        // previous transcript is null.
        var incremental = mode == GraphicRecordingUpdateMode.Append &&
            previousImage is not null &&
            previousTranscript is not null;
        var input = incremental ? transcript.ChangesSince(previousTranscript!) : transcript.Text;
        if (incremental && string.IsNullOrEmpty(input))
        {
            // An empty diff still sends the JSON object with three empty arrays rather than an
            // empty string, so an incremental request always has the same shape.
            input = "{\"added\":[],\"corrected\":[],\"removed\":[]}";
        }

        return new GraphicRecordingRequest(
            input,
            portrait,
            dark,
            style,
            incremental ? previousImage : null,
            mode == GraphicRecordingUpdateMode.Redraw,
            incremental ? transcript.Text : null);
    }
}

internal sealed record GraphicRecordingImage(byte[] PngBytes, DateTime CreatedAtUtc);

internal sealed record GraphicRecordingRemark(int Id, string Text);

internal sealed class GraphicRecordingTranscript
{
    private readonly GraphicRecordingRemark[] remarks;

    public string Text { get; }

    /// <summary>
    /// Only non-blank remarks count here. For example, five remarks of 100 trimmed characters each
    /// reach exactly 500 and pass.
    /// </summary>
    public bool HasEnoughContent =>
        remarks.Length >= 5 && remarks.Sum(x => x.Text.Trim().Length) >= 500;

    public GraphicRecordingTranscript(
        IEnumerable<GraphicRecordingRemark> remarks)
    {
        this.remarks = remarks
            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
            .ToArray();
        Text = string.Join("\n", this.remarks.Select(x => x.Text));
    }

    public string ChangesSince(GraphicRecordingTranscript previous)
    {
        // ToDictionary throws if either transcript holds two remarks with the same Id.
        var before = previous.remarks.ToDictionary(x => x.Id, x => x.Text);
        var after = remarks.ToDictionary(x => x.Id, x => x.Text);
        var added = remarks.Where(x => !before.ContainsKey(x.Id)).Select(x => x.Text).ToArray();
        // A remark counts as corrected when its Id is in both transcripts and its text differs
        // under ordinal string comparison.
        var corrected = remarks
            .Where(x => before.TryGetValue(x.Id, out var old) && old != x.Text)
            .Select(x => new { previous = before[x.Id], current = x.Text })
            .ToArray();
        var removed = previous.remarks
            .Where(x => !after.ContainsKey(x.Id))
            .Select(x => x.Text)
            .ToArray();
        if (added.Length == 0 && corrected.Length == 0 && removed.Length == 0)
        {
            return string.Empty;
        }

        return JsonSerializer.Serialize(
            new { added, corrected, removed },
            new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
    }
}

internal sealed class GraphicRecordingConfigurationException : Exception
{
    public GraphicRecordingConfigurationException()
        : base("AIの利用設定が完了していません。管理者に確認してください。")
    {
    }
}

internal sealed class GraphicRecordingGenerationException : Exception
{
    public int? HttpStatus { get; }

    public GraphicRecordingGenerationException(
        string message,
        int? httpStatus = null)
        : base(message)
    {
        HttpStatus = httpStatus;
    }
}
