/*
 * Holds the appearance settings of a streaming caption panel as a JSON-serialisable object and
 * turns its colour strings and opacity percentages into frozen WPF brushes on demand. Each brush
 * getter first resolves an effective opacity, which is the shared Opacity or 100 when the matching
 * Allow flag is on. It then builds a text key from the colour, that opacity and the flag, and
 * returns the cached brush while the key is unchanged; otherwise BrushUtil creates a new one. The
 * caches sit in JsonIgnore fields, so only the raw settings are serialised and a deserialised
 * object builds its brushes on first read.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace ZalreLia.Models
{
    #region パネル
    /// <summary>
    /// 要求 11.1 ストリーミングパネルの見た目に関わる設定値を
    /// JSON シリアライズ・マルチプレーン間共有可能な形で保持するDTO。
    /// </summary>
    public class StreammingPanelProperties
    {
        // ---- ブラシ (ランタイムのみ・非シリアライズ) ----
        [JsonIgnore]
        private System.Windows.Media.Brush? _backgroundBrush;
        /// <summary>
        /// Each brush field is paired with the key it was built from. A getter reuses the brush
        /// only while a freshly built key equals the stored one, so changing a colour or opacity
        /// setting needs no explicit cache invalidation.
        /// </summary>
        [JsonIgnore]
        private string? _backgroundBrushKey;
        [JsonIgnore]
        private System.Windows.Media.Brush? _textBrush;
        [JsonIgnore]
        private string? _textBrushKey;
        [JsonIgnore]
        private System.Windows.Media.Brush? _strokeBrush;
        [JsonIgnore]
        private string? _strokeBrushKey;
        [JsonIgnore]
        private System.Windows.Media.Brush? _translateTextBrush;
        [JsonIgnore]
        private string? _translateTextBrushKey;
        [JsonIgnore]
        private System.Windows.Media.Brush? _translateStrokeBrush;
        [JsonIgnore]
        private string? _translateStrokeBrushKey;

        /// <summary>
        /// Returns a shallow copy. Value settings are copied, but the Background object is shared
        /// with the original, along with any cached brushes and their keys. Sharing the brushes is
        /// harmless because BrushUtil freezes them, and each copy builds its own new brush once its
        /// key changes.
        /// </summary>
        internal StreammingPanelProperties CreateDisplayCopy()
        {
            return (StreammingPanelProperties)MemberwiseClone();
        }

        // ================================
        // ■★スプリット処理を許可するか放送先から受けたときライン手動調整許可状態が違うと時々崩れるので対処する
        public bool AllowSpliteLine { get; set; } = false;
        // ================================
        // ■★マルチカラーの表示を許可するか SpeechSmartText
        public bool AllowMultiColor { get; set; } = false;
        // ================================
        // ■★不透明度状態（FontSize Opacity適用）か TextColor + #FF + Opacityの値が適用されるように修正
        public bool AllowOpacity { get; set; } = false;
        // ================================
        // ■★縦書き表示にするか
        public bool IsVerticalText { get; set; } = false;
        // ================================
        // ■★原稿用紙表示にするか
        public bool IsManuscriptPaper { get; set; } = false;
        // ================================
        // ☆表示するRubyの設定を入力者が行うかコントロール組に伝える
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public bool? RubyPreference { get; set; }
        // ================================
        // ☆表示する翻訳Rubyの設定を入力者が行うかコントロール組に伝える
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public bool? TranslateRubyPreference { get; set; }
        // ================================
        // ■★ストローク状態
        public bool AllowStroke { get; set; } = false;
        // ================================
        // ■★翻訳不透明度状態
        public bool AllowTranslateOpacity { get; set; } = false;
        // ================================
        // ■★翻訳ストローク状態
        public bool AllowTranslateStroke { get; set; } = false;
        // ================================
        // ■★複数ウィンドウモードか
        public bool IsMultiWindowMode { get; set; } = false;
        // ================================
        // ■★レイアウト変更禁止モード(全体に適用される)
        public bool IsDiableEditBoard { get; set; } = false;
        // ================================
        // ■★色変更禁止モード(全体に適用されるぞ)
        public bool IsDisableEditColor { get; set; } = false;
        // ================================
        // ■★ウインドウ最大化時にタスクバーを表示するか
        public bool ShowTaskbarWhenMaximized { get; set; } = false;
        // ================================
        // ■★FullScreenQuietModeを有効にする
        public bool FullScreenQuietMode { get; set; } = false;
        // ================================
        // ■★Lite View 無効モードか
        public bool IsDisableLite { get; set; } = false;
        // ================================
        // ■★抽出時のみChatGPTを表示するか
        public bool IsChatGPTShowOnlyOnExtractionBoard { get; set; } = false;
        // ================================
        // ■★編集ウィンドウ非表示モードか
        public bool IsHideEditingWindowMode { get; set; } = false;

        #region Effective 透過度プロパティ

        /// <summary>
        /// The effective percentages are what the brush getters pass to BrushUtil. They are worked
        /// out again on every read and are never serialised.
        /// </summary>
        [JsonIgnore]
        public double EffectiveBackgroundOpacityPercent
        {
            get => Opacity; // AllowOpacity に関わらず Opacity が実効値
        }
        /// <summary>
        /// Example: with Opacity 70 and AllowOpacity off, the text gets 70. With AllowOpacity on,
        /// the text stays fully opaque while the background still uses 70.
        /// </summary>
        [JsonIgnore]
        public double EffectiveTextOpacityPercent
        {
            get => AllowOpacity ? 100.0 : Opacity;  // AllowOpacity ON 時は 100 扱い
        }
        [JsonIgnore]
        public double EffectiveStrokeOpacityPercent
        {
            get => AllowOpacity ? 100.0 : Opacity;
        }
        /// <summary>
        /// The translation text and stroke follow AllowTranslateOpacity instead, so under one
        /// Opacity value the original and translated lines can differ in transparency.
        /// </summary>
        [JsonIgnore]
        public double EffectiveTranslateTextOpacityPercent
        {
            get => AllowTranslateOpacity ? 100.0 : Opacity;
        }
        [JsonIgnore]
        public double EffectiveTranslateStrokeOpacityPercent
        {
            get => AllowTranslateOpacity ? 100.0 : Opacity;
        }

        #endregion

        #region Brush プロパティ

        /// <summary>
        /// ブラシをハッシュキーで比較してキャッシュサイズを抑えている(色/opacityセット種類分だけしか生成しない)
        /// </summary>
        [JsonIgnore]
        public System.Windows.Media.Brush BackgroundBrush
        {
            get
            {
                // Example: BackgroundColor "#FF000000" with Opacity 70 gives the key
                // "#FF000000|70". A later read with the same values returns the cached brush,
                // while Opacity 80 produces a new key and a new brush.
                var key = BuildKey(BackgroundColor, EffectiveBackgroundOpacityPercent);
                // The null check covers the first read and any read after deserialisation, when no
                // brush has been built yet.
                if (_backgroundBrush != null && _backgroundBrushKey == key)
                    return _backgroundBrush;
                _backgroundBrushKey = key;
                _backgroundBrush = BrushUtil.FromHexWithOpacityPercent(
                    BackgroundColor,
                    EffectiveBackgroundOpacityPercent);
                return _backgroundBrush;
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Brush TextBrush
        {
            get
            {
                // The flag is appended so that toggling AllowOpacity yields a new key even when
                // the effective percent stays the same, for example when Opacity is already 100.
                var key = BuildKey(TextColor, EffectiveTextOpacityPercent) + "|AllowOpacity=" + AllowOpacity;
                if (_textBrush != null && _textBrushKey == key)
                    return _textBrush;
                _textBrushKey = key;
                _textBrush = BrushUtil.FromHexWithOpacityPercent(
                    TextColor,
                    EffectiveTextOpacityPercent);
                return _textBrush;
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Brush StrokeBrush
        {
            get
            {
                var key = BuildKey(StrokeColor, EffectiveStrokeOpacityPercent) + "|AllowOpacity=" + AllowOpacity;
                if (_strokeBrush != null && _strokeBrushKey == key)
                    return _strokeBrush;
                _strokeBrushKey = key;
                _strokeBrush = BrushUtil.FromHexWithOpacityPercent(
                    StrokeColor,
                    EffectiveStrokeOpacityPercent);
                return _strokeBrush;
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Brush TranslateTextBrush
        {
            get
            {
                var key = BuildKey(TranslateTextColor, EffectiveTranslateTextOpacityPercent)
                          + "|AllowTranslateOpacity=" + AllowTranslateOpacity;
                if (_translateTextBrush != null && _translateTextBrushKey == key)
                    return _translateTextBrush;
                _translateTextBrushKey = key;
                _translateTextBrush = BrushUtil.FromHexWithOpacityPercent(
                    TranslateTextColor,
                    EffectiveTranslateTextOpacityPercent);
                return _translateTextBrush;
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Brush TranslateStrokeBrush
        {
            get
            {
                var key = BuildKey(TranslateStrokeColor, EffectiveTranslateStrokeOpacityPercent)
                          + "|AllowTranslateOpacity=" + AllowTranslateOpacity;
                if (_translateStrokeBrush != null && _translateStrokeBrushKey == key)
                    return _translateStrokeBrush;
                _translateStrokeBrushKey = key;
                _translateStrokeBrush = BrushUtil.FromHexWithOpacityPercent(
                    TranslateStrokeColor,
                    EffectiveTranslateStrokeOpacityPercent);
                return _translateStrokeBrush;
            }
        }

        /// <summary>
        /// Formats the percent with the invariant culture so the key is the same under any locale.
        /// For example, 70.5 always becomes "70.5" and never "70,5".
        /// </summary>
        private static string BuildKey(string hex, double opacityPercent)
            => hex + "|" + opacityPercent.ToString(CultureInfo.InvariantCulture);

        #endregion

        // ================================
        // ■★背景リッチ設定
        public BoardBackgroundSettings Background { get; set; } = new BoardBackgroundSettings();
        // ================================
        // ■★背景色
        public string BackgroundColor { get; set; } = "#FF000000"; // ■★
        // ■★背景透過
        public double Opacity { get; set; } = 100; // 0?100        0.7?1.0         // ■★
        // ================================
        //● ヘッダー！
        public bool AllowHeader { get; set; } = true;
        //● オフラインモード時はNameが無ければパソコン名取得
        public bool AllowUserName { get; set; } = true;
        //● ウインド背景色の明るさを自動で提供。
        public bool AllowBgDarkColor { get; set; } = true;
        // ================================
        // ● 訳文と発言の間隔（上行が原稿）
        public int RemarkMargin { get; set; } = 5; // ■★
        // ================================
        // ● 読み上げるときの声
        public string Voice { get; set; } = "Microsoft Haruka"; // ■★
        // ● 読み上げ速度
        public string VoiceSpeed { get; set; } = "medium"; // ■★
        // ================================
        //☆文字サイズ
        public int FontSize { get; set; } = 18; // 14?24           // ■★
        // ================================
        //●スタイル
        public string Font { get; set; } = "メイリオ"; // ■★
        // ================================
        //●文字
        // ■★文字の色(不透明度が作る)
        public string TextColor { get; set; } = "#FFFFFFFF"; // ■★
        // ================================
        // ■★Rubi
        public bool AllowRuby { get; set; } = true; // ■★
        // ================================
        // ■★Rubi
        public bool AllowTranslateRuby { get; set; } = true; // ■★翻訳ルビ
        // ================================
        // ■★文字の縁取り(不透明度が作る)
        public string StrokeColor { get; set; } = "#FFFFFFFF"; // ■★
        // ================================
        // === 以下、入力者からの送信情報ではない。ウインドウ構造に関わり完全に異なる ===//
        // ■★翻訳の文字サイズ
        public int TranslateFontSize { get; set; } = 18; // 14?24
        // ================================
        // ■★翻訳のスタイル
        public string TranslateFont { get; set; } = "メイリオ";
        // ================================
        // === 翻訳(SpeechSmart)テキスト外観設定（通知なし・各自設定） ===
        // 文字色
        public string TranslateTextColor { get; set; } = "#FFFFFFFF";
        // 文字の縁取り色
        public string TranslateStrokeColor { get; set; } = "#FFFFFFFF";
        // ================================
        // ■★Emoji
        public bool AllowEmoji { get; set; } = true;
        // ================================
        // ■★手書きボード許可
        public bool AllowWhiteBoard { get; set; } = true;
    }
    #endregion

    #region ブラシユーティリティ
    /// <summary>
    /// Converts between colour strings and WPF brushes for the panel's cached brush properties.
    /// </summary>
    internal static class BrushUtil
    {
        /// <summary>
        /// 16進カラー文字列と不透明度(0?100)から凍結済みブラシを生成する。失敗時は透明。
        /// </summary>
        public static System.Windows.Media.Brush FromHexWithOpacityPercent(string hex, double opacityPercent)
        {
            // Any parse failure from ColorConverter lands in the catch below, so callers always
            // receive a usable brush.
            try
            {
                // A null or empty colour string gives a transparent brush without any parse
                // attempt.
                if (string.IsNullOrEmpty(hex))
                    return Brushes.Transparent;

                // ColorConverter accepts WPF colour strings such as "#AARRGGBB", "#RRGGBB" or
                // named colours. The alpha taken from the string is kept and then scaled below.
                var color = (Color)ColorConverter.ConvertFromString(hex);
                // The percent is turned into a factor from 0 to 1 and clamped, so 150 acts as 100
                // and -20 acts as 0.
                double ratio = opacityPercent / 100.0;
                if (ratio < 0.0)
                    ratio = 0.0;
                if (ratio > 1.0)
                    ratio = 1.0;

                // The colour's own alpha is multiplied, not replaced. "#FFFFFFFF" at 70 gives
                // round(255 × 0.7) = round(178.5) = 178, because Math.Round rounds halves to even.
                // "#80FFFFFF" at 50 gives 64.
                var alpha = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(color.A * ratio)));
                var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
                // Freezing makes the brush immutable, lets WPF skip change tracking, and allows
                // the brush to be used from threads other than the one that created it.
                brush.Freeze();
                return brush;
            }
            catch
            {
                // Brushes.Transparent is returned on any exception, so a bad colour string renders
                // as nothing instead of throwing out of the brush getters.
                return Brushes.Transparent;
            }
        }

        /// <summary>
        /// Formats a solid brush as "#AARRGGBB" with uppercase hex digits; for example, 50% white
        /// becomes "#80FFFFFF".
        /// </summary>
        public static string ToHex(System.Windows.Media.Brush brush)
        {
            if (brush is SolidColorBrush solid)
            {
                var color = solid.Color;
                return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
            }
            // Gradient, image and other non-solid brushes have no single colour, so they map to
            // fully transparent black.
            return "#00000000";
        }
    }
    #endregion
}
