namespace ZalreLia.Models
{
    /// <summary>
    /// 翻訳ボード用の範囲情報。Text のうち [Start, Start+Length) が翻訳エリア。
    /// Length == 0 の場合は「翻訳エリアなし」を意味する。
    /// </summary>
    public sealed record SpeechTextHighlight(string Text, int Start, int Length);
}
