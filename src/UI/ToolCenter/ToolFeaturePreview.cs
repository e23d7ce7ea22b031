/*
 * Draws a fixed 640 by 320 sketch picked by the Scene string and scales it uniformly to whatever
 * space the control is given. Changing Scene triggers Build, which replaces the canvas, picks a
 * background colour and calls one scene method. Each scene method composes small helpers (Box,
 * Label, Icon, Line, Pill, Window, Pointer), and every helper adds an element at absolute
 * coordinates to whatever the canvas field holds at that moment. Because children are appended in
 * call order, later calls paint on top of earlier ones. Diagram swaps the canvas field for a
 * while, so helpers draw into whichever canvas is current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using MaterialDesignThemes.Wpf;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Shared;

namespace ZalreLia.UI.ToolCenter;

/// <summary>
/// A display-only Viewbox whose single child is rebuilt from scratch each time Scene changes.
/// </summary>
public sealed class ToolFeaturePreview : Viewbox
{
    /// <summary>
    /// The change callback runs only when the value actually changes. With the empty default,
    /// nothing is built until Scene is set, so Child stays null until then.
    /// </summary>
    public static readonly DependencyProperty SceneProperty =
        DependencyProperty.Register(nameof(Scene), typeof(string), typeof(ToolFeaturePreview),
            new PropertyMetadata(string.Empty, (owner, _) => ((ToolFeaturePreview)owner).Build()));
    /// <summary>
    /// Hex strings that Brush parses on each use.
    /// </summary>
    private const string Ink = "#263F45", Muted = "#829390", Green = "#2D957C", Mint = "#E4F3EC";
    /// <summary>
    /// The current drawing target for every helper. It is assigned only by Build and temporarily by
    /// Diagram.
    /// </summary>
    private Canvas canvas = null!;
    public string Scene { get => (string)GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
    /// <summary>
    /// Uniform stretch keeps the 2:1 canvas proportions. Turning off hit testing and focus lets
    /// clicks and keyboard focus go to whatever hosts the preview.
    /// </summary>
    public ToolFeaturePreview()
    {
        Stretch = Stretch.Uniform;
        IsHitTestVisible = false;
        Focusable = false;
    }

    private void Build()
    {
        // A new canvas replaces the old one instead of clearing it. ClipToBounds cuts off anything
        // drawn past the 640 by 320 area.
        canvas = new Canvas { Width = 640, Height = 320, ClipToBounds = true };
        Child = canvas;
        // Scenes whose names start with "Graphic" (GraphicCreate, GraphicSave) get the lavender
        // background, and all others get green.
        canvas.Background = Brush(Scene.StartsWith("Graphic") ? "#E9E4F6" : "#E4F1ED");
        // A name that matches no case leaves only the empty coloured canvas.
        switch (Scene)
        {
            case "ReceptionConversation": Reception(false); break;
            case "ReceptionLanguages": Reception(true); break;
            case "ServiceLive": Service(false); break;
            case "ServiceManual": Service(true); break;
            case "SpeechSeparationPreset": SpeechSeparation(false); break;
            case "SpeechSeparationFineTune": SpeechSeparation(true); break;
            case "EditorConfirm": Editor(false); break;
            case "EditorScript": Editor(true); break;
            case "GraphicCreate": Graphic(false); break;
            case "GraphicSave": Graphic(true); break;
            case "Mixer": Mixer(); break;
            case "MultiWindowStandard": MultiWindow(false); break;
            case "MultiWindowMixer": MultiWindow(true); break;
        }
    }

    /// <summary>
    /// Makes a new brush on every call. It accepts both hex codes and colour names such as "White".
    /// </summary>
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
    /// <summary>
    /// Sets the Canvas attached position and appends to the current canvas. Append order decides
    /// the z-order.
    /// </summary>
    private void Place(UIElement element, double x, double y) { Canvas.SetLeft(element, x); Canvas.SetTop(element, y); canvas.Children.Add(element); }
    /// <summary>
    /// A rounded Border used as a plain rectangle. A null stroke gives no border brush and zero
    /// thickness.
    /// </summary>
    private void Box(double x, double y, double width, double height, string fill = "White", double radius = 9, string? stroke = null)
        => Place(new Border { Width = width, Height = height, CornerRadius = new CornerRadius(radius), Background = Brush(fill),
            BorderBrush = stroke is null ? null : Brush(stroke), BorderThickness = new Thickness(stroke is null ? 0 : 1.5) }, x, y);
    /// <summary>
    /// A fixed width with character-ellipsis trimming keeps long localized text from running into
    /// neighbouring shapes.
    /// </summary>
    private void Label(string text, double x, double y, double size = 19, string color = Ink, double width = 500, bool bold = false)
        => Place(new TextBlock { Text = text, FontFamily = new FontFamily("Yu Gothic UI"), FontSize = size,
            Foreground = Brush(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Width = width,
            TextTrimming = TextTrimming.CharacterEllipsis }, x, y);
    private void Icon(PackIconKind kind, double x, double y, string color = Green, double size = 24)
        => Place(new PackIcon { Kind = kind, Width = size, Height = size, Foreground = Brush(color) }, x, y);
    /// <summary>
    /// The corner radius is half the height, so the ends are fully round (height 6 gives radius 3).
    /// With a small width and a large height it becomes a vertical bar, as in the editor caret.
    /// </summary>
    private void Line(double x, double y, double width, string color = "#CAD5D1", double height = 6)
        => Box(x, y, width, height, color, height / 2, null);
    /// <summary>
    /// The text is inset 12 on each side, which is why its width is the pill width minus 24.
    /// </summary>
    private void Pill(string text, double x, double y, double width, bool active = false)
    {
        Box(x, y, width, 34, active ? Green : "#F0F4F2", 7);
        Label(text, x + 12, y + 4, 18, active ? "White" : Ink, width - 24);
    }
    /// <summary>
    /// Draws a window frame. A darker copy offset by 5 and 6 acts as a shadow. The green title bar
    /// is a rounded box plus a square box from y 38 to 55, which hides the rounded lower corners so
    /// only the top is curved.
    /// </summary>
    private void Window(string title)
    {
        Box(35, 24, 574, 282, "#CDDCD6", 12);
        Box(30, 18, 574, 282, "White", 12);
        Box(30, 18, 574, 37, Green, 12);
        Box(30, 38, 574, 17, Green, 0);
        Label(title, 49, 23, 19, "White", 455, true);
        Line(529, 35, 10, "#D9EFE7", 2);
        Icon(PackIconKind.WindowMinimize, 552, 28, "#D9EFE7", 14);
        Icon(PackIconKind.Close, 579, 28, "#D9EFE7", 14);
    }

    private void MultiWindow(bool mixer)
    {
        Window(MultiWindowText.Title);
        // Two caption-window cards stacked 104 apart (rows at 72 and 176). Only the first gets the
        // green border and the main label.
        for (var index = 0; index < 2; index++)
        {
            var row = 72 + index * 104;
            Box(48, row, 294, 94, "#F6F9F8", 8, index == 0 ? Green : "#CAD5D1");
            Icon(PackIconKind.Monitor, 58, row + 9, Green);
            Label(index == 0 ? MultiWindowText.Main : "English", 90, row + 9, 17, Ink, 232, true);
            Box(58, row + 36, 274, 28, "#152324", 4);
            Label(index == 0 ? "Hello. / こんにちは。" : "Welcome.", 68, row + 39, 15, "White", 252);
            Pill(MultiWindowText.Show, 58, row + 67, 88);
            Label(MultiWindowText.Settings, 158, row + 72, 16, Green, 166);
        }

        // Settings panel on the right. The mixer flag swaps every label and pill text.
        Box(356, 72, 230, 208, "#F6F9F8", 8, "#CAD5D1");
        Label(MultiWindowText.Settings, 368, 83, 18, Ink, 202, true);
        Label(mixer ? MultiWindowText.ChooseInputs : MultiWindowText.AllSpeech, 368, 117, 16, Muted, 202);
        Pill(mixer ? "01  /  02" : "Original + English", 368, 143, 204);
        Label(mixer ? MultiWindowText.Layout : MultiWindowText.Language, 368, 190, 16, Muted, 202);
        Pill(mixer ? MultiWindowText.Split : "English", 368, 218, 204);
    }

    private void Reception(bool languages)
    {
        Window(ToolCenterText.Reception);
        Icon(PackIconKind.Account, 53, 73); Label("担当者", 86, 71, 20, Ink, 200, true);
        Icon(PackIconKind.Account, 337, 73, "#6887BA"); Label("お客さま", 370, 71, 20, Ink, 190, true);
        Pill("日本語  ▾", 54, 108, 246);
        Pill("English  ▾", 334, 108, 246);
        // The language variant draws an open dropdown and returns early, so the conversation
        // bubbles are never drawn.
        if (languages)
        {
            Box(54, 156, 246, 122, "#F5F8F6", 9);
            Label("表示方法", 69, 170, 17, Muted, 210);
            Box(69, 206, 216, 46, Mint, 7, "#A1CDBC");
            Label("翻訳＋下部に原文", 82, 216, 19, Ink, 192);
            // Drawn after the English pill at the same spot, so this list covers it like an opened
            // menu.
            Box(334, 102, 246, 176, "White", 9, "#C4D8CE");
            Box(342, 110, 230, 38, Mint, 5);
            Label("English", 359, 115, 20, Ink); Icon(PackIconKind.Check, 539, 117);
            Label("日本語", 359, 159, 20, Ink); Label("中文", 359, 200, 20, Ink); Label("Tiếng Việt", 359, 242, 20, Ink);
            return;
        }
        // Conversation variant: each side shows a large bold line with its translation in a muted
        // colour underneath.
        Box(54, 160, 246, 117, Mint, 9);
        Label("ご案内します。", 72, 179, 26, Ink, 213, true);
        Label("Let me help you.", 72, 225, 19, "#608577", 215);
        Box(334, 160, 246, 117, "#EDF2FB", 9);
        Label("Thank you.", 352, 179, 26, Ink, 211, true);
        Label("ありがとうございます。", 352, 225, 19, "#7385A4", 215);
    }

    private void Service(bool manual)
    {
        Window(ServiceResponseText.Title);
        // Exactly one of the two tabs is active, depending on the manual flag.
        Pill(ServiceResponseText.Live, 54, 69, 245, !manual);
        Pill(ServiceResponseText.ManualTitle, 315, 69, 265, manual);
        if (manual)
        {
            // Parallel arrays indexed together. The latencies are only display text.
            string[] rows = ["YYAPIs", "gRPC", "WebSocket"]; int[] latencies = [84, 112, 96];
            for (var index = 0; index < 3; index++)
            {
                var y = 120 + index * 44;
                Label(rows[index], 58, y, 20, Ink, 142);
                // A pale 225-wide track with a coloured fill on top. The fill widths grow by row:
                // 100, 137, 174.
                Line(209, y + 12, 225, "#EDF3EF", 9);
                Line(209, y + 12, 100 + index * 37, "#80C3A8", 9);
                Label(latencies[index] + " ms", 463, y - 2, 23, Green, 105, true);
            }
            Pill(ServiceResponseText.ManualStart, 330, 254, 250, true);
            return;
        }
        // Two summary cards 272 apart, at x 54 and 326.
        string[] names = [ServiceResponseText.Recognition, ServiceResponseText.Meeting]; string[] values = ["184", "32"];
        for (var index = 0; index < 2; index++)
        {
            var x = 54 + index * 272;
            Box(x, 119, 254, 159, index == 0 ? "#EDF7F2" : "#F3F6F8", 9);
            Label(names[index], x + 17, 133, 19, Ink, 219, true);
            Label(values[index], x + 17, 167, 43, Green, 125, true);
            Label("ms", x + 128, 190, 19, Muted, 45);
            Icon(PackIconKind.CheckCircle, x + 18, 241, Green, 18);
            Label(ServiceResponseText.Normal, x + 45, 237, 17, Green, 180);
        }
    }

    /// <summary>
    /// Draws its own narrower dialog (x 100 to 540) instead of using Window.
    /// </summary>
    private void SpeechSeparation(bool fineTune)
    {
        Box(104, 22, 440, 282, "#CFDFD7", 13); Box(100, 18, 440, 282, "White", 13);
        Label(Properties.Resources.SpeechSeparator, 121, 29, 21, Ink, 380, true);
        Icon(PackIconKind.Close, 509, 34, Muted, 15);
        Box(120, 69, 400, 37, "#EAF6F1", 8); Label(SpeechSeparationText.Common, 133, 77, 16, Ink, 250, true);
        Label(Properties.Resources.Normal, 438, 77, 15, Ink, 56); Icon(PackIconKind.ChevronDown, 492, 80, Muted, 15);
        Label(SpeechSeparationText.Languages, 120, 124, 17, Ink, 208, true);
        Box(352, 119, 168, 31, "White", 6, "#8DAE9F");
        Label(SpeechSeparationText.Add, 363, 124, 15, Green, 151);
        Box(120, 162, 400, 105, "#EAF6F1", 9); Label(EnumEx.GetLangName(LangEnumes.jp), 133, 171, 16, Ink, 172, true);
        // The fine-tune variant shows a raised level in green on the language row. The preset
        // variant shows Normal.
        Label(fineTune ? SpeechSeparationText.Get("AboveNormal") : Properties.Resources.Normal, 353, 171, 14, fineTune ? Green : Ink, 144);
        Icon(PackIconKind.ChevronDownCircle, 492, 174, Muted, 15);
        Box(133, 198, 374, 31, "#DCEFE7", 6);
        // In preset mode a white segment with a check highlights the middle Normal option, and
        // only then is that label bold.
        if (!fineTune) { Box(258, 200, 124, 27, "White", 5); Icon(PackIconKind.Check, 274, 206, Green, 14); }
        Label(SpeechSeparationText.Short, 173, 203, 15, Ink, 73); Label(Properties.Resources.Normal, 294, 203, 15, Ink, 83, !fineTune); Label(SpeechSeparationText.Long, 420, 203, 15, Ink, 75);
        Label(SpeechSeparationText.FineTune, 133, 237, 14, Ink, 99); Icon(PackIconKind.AlertCircleOutline, 222, 240, Green, 14);
        // The slider fill is 74 or 116 of the 254-wide track. The 13-wide thumb starts 5 before
        // the fill's end, so with 74 it spans 317 to 330 around the end at 322.
        var knob = fineTune ? 116 : 74;
        Line(248, 245, 254, "#B5D6CA", 4); Line(248, 245, knob, Green, 4);
        Box(248 + knob - 5, 240, 13, 13, "White", 7, Green);
        Label(SpeechSeparationText.LiveHint, 120, 275, 12, "#62717E", 400);
    }

    private void Editor(bool script)
    {
        Window(ToolCenterText.Editor);
        // Three mode pills. The real-time pill is never active; the flag picks confirm or script.
        Pill("リアルタイム", 54, 69, 147); Pill("確認後に表示", 213, 69, 172, !script); Pill("台本", 397, 69, 182, script);
        if (script)
        {
            // Three script rows 43 apart. The middle row (index 1) is highlighted and tagged as
            // the next line.
            for (var index = 0; index < 3; index++)
            {
                var y = 120 + index * 43;
                Box(54, y, 526, 36, index == 1 ? Mint : "#F6F8F7", 6, index == 1 ? "#A2CDBB" : null);
                Label((index + 1).ToString("00"), 67, y + 5, 18, index == 1 ? Green : Muted, 40, true);
                Line(117, y + 16, index == 1 ? 245 : 330, index == 1 ? "#76B79B" : "#D3DCD7");
                if (index == 1) Label("次の台詞", 475, y + 5, 17, Green, 90);
            }
            // The pointer is drawn last so it sits on top of the send button.
            Pill("台本を登録・読み込み", 54, 254, 262); Pill("選択行を送出", 377, 254, 203, true); Pointer(524, 276); return;
        }
        // Confirm mode shows one pending caption with a timestamp and a waiting status.
        Label("01", 56, 119, 19, Ink, 40, true); Label("10:24:08", 102, 121, 16, Muted, 100); Label("確認待ち", 460, 119, 17, "#AF8534", 110);
        Box(54, 153, 526, 74, "White", 7, "#A8CDBE");
        // Grey bars stand for text. The tinted box with a green bar marks a selection.
        Line(72, 173, 170); Box(253, 164, 134, 24, "#CCE9DB", 3); Line(263, 173, 110, Green); Line(399, 173, 150); Line(72, 204, 304);
        // A 2-wide, 20-tall Line serves as a text caret.
        Line(380, 166, 2, Green, 20); Pill("表示", 432, 246, 148, true); Label("編集してから字幕へ", 56, 251, 19, Muted, 323); Pointer(537, 267);
    }

    private void Graphic(bool save)
    {
        Window(ToolCenterText.GraphicRecording);
        Pill("画像を作成", 54, 69, 169, !save);
        // Save mode shows labelled save and copy pills. Otherwise only their icons appear.
        if (save) { Pill("画像を保存", 274, 69, 144, true); Pill("画像をコピー", 430, 69, 150); }
        else { Icon(PackIconKind.ContentSave, 474, 74); Icon(PackIconKind.ContentCopy, 532, 74); }
        Box(54, 116, 526, 168, "#FAF9F4", 8);
        Diagram(145, 129, 1);
        // The pointer moves to the save pill in save mode and to the create pill otherwise.
        if (save) { Pointer(386, 88); return; }
        Icon(PackIconKind.Star, 523, 132, "#D8AC5B", 30); Pointer(207, 88);
    }

    private void Diagram(double x, double y, double scale)
    {
        // The nested canvas uses its own 340 by 145 coordinates. ScaleTransform is a render
        // transform, so layout still reserves the unscaled size whatever the scale.
        var graph = new Canvas { Width = 340, Height = 145, RenderTransform = new ScaleTransform(scale, scale) };
        // Pointing the field at the nested canvas makes Place and Box draw into it. The field must
        // be restored before graph is placed, or graph would be added to itself.
        var oldCanvas = canvas; canvas = graph;
        // A stem from the theme box down to a horizontal bus, with drops at x 57 and 282. These
        // sit over the child boxes, whose centres are 57, 170 and 283. Placed first so the boxes
        // cover the line ends.
        var link = new Path { Data = Geometry.Parse("M 170,45 L 170,70 M 57,95 L 57,70 L 282,70 L 282,95"), Stroke = Brush("#A7BCAF"), StrokeThickness = 2.5 };
        Place(link, 0, 0);
        Box(100, 1, 140, 43, "#DDEBDD", 10); Label("テーマ", 137, 7, 23, Ink, 98, true);
        string[] fills = ["#F4E6CC", "#E1E8F5", "#E8DFEF"]; var icons = new[] { PackIconKind.Lightbulb, PackIconKind.Account, PackIconKind.CheckCircleOutline };
        for (var index = 0; index < 3; index++) { Box(index * 113 + 9, 85, 96, 54, fills[index], 9); Icon(icons[index], index * 113 + 43, 95, "#637A70", 28); }
        canvas = oldCanvas;
        Place(graph, x, y);
    }

    private void Mixer()
    {
        // The mixer has no window. The two pale circles are drawn first so they stay behind the
        // card.
        Place(new Ellipse { Width = 230, Height = 230, Fill = Brush("#D3E9DF") }, 35, 65);
        Place(new Ellipse { Width = 180, Height = 180, Fill = Brush("#DEE7F3") }, 421, 3);
        Box(100, 43, 452, 212, "#C6D9D2", 20); Box(94, 36, 452, 212, "White", 20);
        // Per-channel arrays: active is how many of the 10 meter segments are lit, and connector
        // is the fader handle's y position.
        string[] colors = [Green, "#6887BA", "#9A80B6"]; string[] fills = ["#EAF5EF", "#EDF2F9", "#F3EEF7"]; int[] active = [8, 5, 7]; double[] connector = [144, 177, 159];
        for (var index = 0; index < 3; index++)
        {
            double x = 111 + index * 144; var color = colors[index];
            Box(x, 49, 130, 186, fills[index], 13); Box(x + 14, 63, 40, 40, "White", 20);
            Icon(PackIconKind.Microphone, x + 23, 71, color, 23); Label($"0{index + 1}", x + 70, 67, 23, color, 47, true);
            Box(x + 39, 118, 5, 91, "#CFDCD6", 2.5); Box(x + 25, connector[index], 33, 15, color, 5);
            Line(x + 32, connector[index] + 7, 19, "White", 2);
            // Five tick marks 21 apart along the fader track.
            for (var step = 0; step < 5; step++) Line(x + 14, 121 + step * 21, 7, "#B8CAC3", 1.5);
            Box(x + 82, 118, 24, 91, "White", 6);
            // Segments are drawn top-down, and the first 10 minus active are grey. For active 8,
            // segments 0 and 1 are grey and 2 through 9 take the channel colour, so the level
            // fills from the bottom.
            for (var bar = 0; bar < 10; bar++) Box(x + 87, 124 + bar * 8, 14, 5, bar < 10 - active[index] ? "#DCE6E1" : color, 1);
            Box(x + 16, 219, 98, 4, "#D7E2DC", 2); Line(x + 64, 249, 2, color, 13); Icon(PackIconKind.ChevronDoubleDown, x + 57, 255, color, 16);
            // An output card with an offset shadow, marked with a colour stripe and two text bars.
            Box(x + 2, 273, 130, 36, "#C9DDD4", 9); Box(x, 269, 130, 36, "White", 9); Box(x + 12, 279, 4, 16, color, 2);
            Line(x + 26, 280, 87, color, 3); Line(x + 26, 290, 57, "#CDDBD5", 3);
        }
    }

    /// <summary>
    /// An arrow cursor whose tip is the path origin, so x and y give the tip's position. The white
    /// rounded stroke keeps it visible on dark or green backgrounds.
    /// </summary>
    private void Pointer(double x, double y)
        => Place(new Path { Data = Geometry.Parse("M 0,0 L 0,27 L 7,21 L 12,32 L 18,29 L 13,19 L 23,18 Z"),
            Fill = Brush(Ink), Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round }, x, y);
}
