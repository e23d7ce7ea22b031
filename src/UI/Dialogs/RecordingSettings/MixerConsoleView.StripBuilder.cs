/*
 * Builds one input card of the mixer console. MakeStrip creates a Strip that holds every control
 * of a slot, fills it from a saved MixerInput when one is given, and returns the surrounding
 * rounded Border through the out parameter. The controls are laid out in three places: a title
 * row, a detail stack for device, language, fader and recognition, and collapsible display and
 * audio settings panels. Checked and ValueChanged handlers are attached only after the initial
 * values are set, so building the card does not trigger them. The handlers pass edits to the
 * view's shared Settings, RefreshReadout, SaveIfValid, SaveLive and Render methods, and the Strip
 * carries per-slot state such as NameDirty and IconData between them.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using MaterialDesignThemes.Wpf;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed partial class MixerConsoleView : Grid
{
    /// <summary>
    /// A null old means an empty slot: the Use box is unchecked and every field takes a default
    /// (Microphone kind, "話者{n}" name, 0 dB gain, AEC on, recognition on). Otherwise each control
    /// starts from the matching MixerInput property.
    /// </summary>
    private Strip MakeStrip(int slot, MixerInput? old, out Border card)
    {
        var s = new Strip { Slot = slot, SelectedParticipant = old?.ParticipantUserCode };
        var panel = new StackPanel { Margin = new Thickness(8) };
        card = new Border { Child = panel, Margin = new Thickness(4), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Background = MixerConsoleStyle.Surface, BorderBrush = MixerConsoleStyle.Border };
        var title = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.ColumnDefinitions.Add(new ColumnDefinition());
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // State begins collapsed and is later moved into StatusLine, below the recognition button.
        s.State = new TextBlock { Visibility = Visibility.Collapsed, FontSize=11,
            Foreground = Quiet, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(title);
        s.Use = new CheckBox { Content="使用", ToolTip="この入力を使用します。", Foreground=Quiet, IsChecked = old is not null, MinHeight = 24, Padding=new Thickness(0), Margin=new Thickness(0,0,0,5) }; panel.Children.Add(s.Use);
        var details = new StackPanel(); s.Detail = details; panel.Children.Add(details);
        var settings = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        s.SettingsPanel = settings;
        var audioSettings = new StackPanel(); s.AudioSettingsPanel = audioSettings;
        // The combo's item order must match the numeric values of MixerInputKind, because the
        // saved kind is cast straight to a SelectedIndex.
        s.Kind = CompactCombo(new[] { "マイク", "内部音", "会議の参加ユーザー" }); s.Kind.SelectedIndex = (int)(old?.Kind ?? MixerInputKind.Microphone);
        s.Channel=CompactCombo(null); s.Kind.ToolTip="マイク・PCの内部音・現在の会議の参加ユーザーから選びます。"; s.Channel.ToolTip="認識に使う入力チャンネルを選びます。";
        Row(audioSettings, "入力の種類", s.Kind); s.Endpoint=CompactCombo(null);
        s.Endpoint.ItemTemplate=EndpointTemplate(190);
        // The template limits endpoint names to 190 px, so the tooltip is bound to the selected
        // item's Name to show the full text.
        s.Endpoint.SetBinding(ToolTipProperty,new Binding("SelectedItem.Name"){Source=s.Endpoint});
        Row(audioSettings, "入力デバイス", s.Endpoint); Row(audioSettings, "チャンネル", s.Channel);
        // For example, slot 2 defaults to "話者3". The font size and padding set here are overridden
        // again when the box is placed in the title row.
        s.Name = new TextBox { Text = old?.SpeakerName ?? $"話者{slot + 1}", MaxLength = 80, Height=34, MinHeight = 34, Padding=new Thickness(6), FontSize=17,FontWeight=FontWeights.SemiBold,Background=Brushes.White,Foreground=Ink,CaretBrush=Ink,BorderBrush=MixerConsoleStyle.Accent,BorderThickness=new Thickness(1)}; s.Name.ToolTip="話者名は任意です。空欄なら字幕に話者名を表示しません。Enterまたはフォーカス移動で確定、Escで取り消します。"; AutomationProperties.SetName(s.Name,$"入力{slot+1}の話者名");
        s.IconData = old?.SpeakerIconPngBase64;
        // The elliptical clip centred at (26,26) with radius 26 trims the 52 px image to a circle.
        s.IconPreview = new Image { Width=52,Height=52,Stretch=Stretch.UniformToFill,Clip=new System.Windows.Media.EllipseGeometry(new(26,26),26,26)};
        s.AvatarIcon = new PackIcon { Kind = PackIconKind.Account, Width=30,Height=30,Foreground=Quiet,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        // The image is added after the account icon in the same cell, so a loaded picture covers
        // the fallback icon.
        var avatarVisual = new Grid { Width=56,Height=56}; avatarVisual.Children.Add(s.AvatarIcon); avatarVisual.Children.Add(s.IconPreview);
        s.SelectIcon = new Button { Content="画像を選択", ToolTip="この話者のアイコンに使うPNG・JPEG画像を選びます。", MinHeight=30, Padding=new Thickness(5), Margin=new Thickness(0,3,4,3)};
        s.SelectSymbol = new Button { Content="アイコンを選択", ToolTip="人物・マイク・星などのアイコンから選びます。" }; s.SelectSymbol.Click+=(_,_)=>{ EditSpeakerIcon(s); };
        s.ClearIcon = new Button { Content="削除", ToolTip="この話者の画像を外し、標準アイコンに戻します。", MinHeight=30, Padding=new Thickness(5)}; MixerConsoleStyle.Button(s.SelectIcon); MixerConsoleStyle.Button(s.ClearIcon);
        AutomationProperties.SetName(s.SelectIcon,$"入力{slot+1}の話者アイコンを選択"); AutomationProperties.SetName(s.ClearIcon,$"入力{slot+1}の話者アイコンを削除");
        s.SelectIcon.Click+=(_,_)=>{ EditSpeakerIcon(s); }; s.ClearIcon.Click+=(_,_)=>{ ApplyIcon(s,null);};
        s.SourceLanguage = LanguageCombo(false, old?.RecognitionLanguage); s.TargetLanguage = LanguageCombo(true, old?.TranslationLanguage);
        // Three columns hold the source button, a 22 px column for the arrow, and the target
        // button.
        var language = new Grid { Margin = new Thickness(0, 4, 0, 6) }; language.ColumnDefinitions.Add(new ColumnDefinition()); language.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(22)}); language.ColumnDefinitions.Add(new ColumnDefinition());
        s.SourceButton = LanguageButton(s, false); s.TargetButton = LanguageButton(s, true);
        var source=s.SourceButton; var target=s.TargetButton;
        language.Children.Add(source);
        var arrow=new TextBlock{Text="→",Foreground=Quiet,Margin=new Thickness(0,18,0,0),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center}; Grid.SetColumn(arrow,1); language.Children.Add(arrow); Grid.SetColumn(target,2); language.Children.Add(target); details.Children.Add(language);
        var gainHeader = new Grid { Margin = new Thickness(0, 3, 0, 1) };
        gainHeader.ColumnDefinitions.Add(new ColumnDefinition());
        // The 70 px level column equals the two fixed audio columns below (38 meter + 32 scale),
        // so the headers line up over the fader and the meter.
        gainHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        gainHeader.Children.Add(new TextBlock { Text = "ゲイン（dB）", FontSize = 12, Foreground = Quiet, HorizontalAlignment = HorizontalAlignment.Center });
        var levelHeader = new TextBlock { Text = "認識レベル", FontSize = 12, Foreground = Quiet, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(levelHeader, 1); gainHeader.Children.Add(levelHeader);
        details.Children.Add(gainHeader);
        var audio = new Grid { Height = 190, Margin = new Thickness(4, 3, 4, 3) }; s.AudioPanel = audio;
        audio.ColumnDefinitions.Add(new ColumnDefinition()); audio.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) }); audio.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        // The fader covers 42 dB, from -30 to +12. LargeChange and TickFrequency are both 6, so a
        // page step moves exactly one tick.
        s.Gain = new Slider { Orientation = Orientation.Vertical, Minimum = -30, Maximum = 12, Value = old?.GainDecibels ?? 0, SmallChange = 1, LargeChange = 6, TickFrequency = 6, IsMoveToPointEnabled = true, Width = 48, HorizontalAlignment = HorizontalAlignment.Center, Foreground = MixerConsoleStyle.Accent, Style=MixerConsoleStyle.Fader, ToolTip = "音量（認識ゲイン） -30～+12 dB" }; AutomationProperties.SetName(s.Gain,$"入力{slot+1}の音量"); audio.Children.Add(s.Gain);
        s.Meter = new MixerLevelMeter { Segmented=true, Margin=new Thickness(5,0,5,0), ToolTip="認識へ送る音量"}; Grid.SetColumn(s.Meter, 1); audio.Children.Add(s.Meter);
        // Each label's top margin is 176·(-v)/60 px. For example, 0 sits at 0, -12 at 35.2 and -60
        // at 176, which stays within the 190 px grid.
        var scale = s.Scale = new Grid(); foreach (var v in new[] { 0, -12, -24, -36, -48, -60 }) scale.Children.Add(new TextBlock { Text = v.ToString(), Tag=v, FontSize = 10, Foreground = Quiet, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 176 * -v / 60.0, 0, 0) });
        Grid.SetColumn(scale, 2); audio.Children.Add(scale);
        details.Children.Add(audio);
        s.GainText = new TextBlock { TextAlignment = TextAlignment.Center, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) };
        details.Children.Add(s.GainText);
        var recogContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        s.RecognitionIcon = new PackIcon { Width = 21, Height = 21, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        recogContent.Children.Add(s.RecognitionIcon);
        s.RecognitionText = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        recogContent.Children.Add(s.RecognitionText);
        // IsChecked is set before any Checked handler exists, so a saved muted state does not fire
        // the pause handlers during construction.
        s.Recognize = new ToggleButton { Content = recogContent, IsChecked = !(old?.Muted ?? false), Height = 44, MinHeight = 44, Padding = new Thickness(8,5,8,5), Margin = new Thickness(0,2,0,5), Style=MixerConsoleStyle.RecognitionButton}; AutomationProperties.SetName(s.Recognize,$"入力{slot+1}の音声認識"); details.Children.Add(s.Recognize);
        var levels = new DockPanel { Margin=new Thickness(0,4,0,0)}; s.InputLevel = new TextBlock { FontSize = 9, Foreground = Quiet }; s.OutputLevel = new TextBlock { FontSize = 9, Foreground = Quiet, Margin=new Thickness(7,0,0,0)}; levels.Children.Add(s.InputLevel); levels.Children.Add(s.OutputLevel);
        s.Meter.ToolTip="緑は認識へ送る音量、青はAECで下がった分、紫は回り込み抑制で下がった分、濃い線はRMSです。色の境界は同じ区間・同じゲインで比較したピーク音量（dBFS）の目安です。赤は過大入力を示します。";
        // A saved colour that is not in the palette is appended with itself as its label, so the
        // First lookup on the next line still finds it.
        var colors = Colors.ToList(); if (!string.IsNullOrEmpty(old?.TextColor) && colors.All(x => x.Value != old.TextColor)) colors.Add(new(old.TextColor, old.TextColor));
        // With no saved colour, the lookup falls back to "#111827", which must therefore be an
        // entry in Colors.
        s.Color=CompactCombo(colors); s.Color.SelectedItem=colors.First(x=>x.Value==(old?.TextColor??"#111827"));
        s.Size=CompactCombo(new string[]{"共通設定","12","14","16","18","20","24","28","32","40","48","64","72","96"}); s.Size.IsEditable=true;
        // A saved size is shown in the current culture. When there is no saved size, the
        // placeholder entry at the head of the list is shown instead.
        s.Size.Text=old?.TextSize is double size ? size.ToString(CultureInfo.CurrentCulture) : "共通設定";
        s.Color.ToolTip="原文・訳文の文字色"; s.Size.ToolTip="原文・訳文の文字サイズ（8～96）";
        var textStyle=new Grid(); textStyle.ColumnDefinitions.Add(new ColumnDefinition()); textStyle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(132)});
        var color=new StackPanel(); Row(color,"文字色",s.Color); textStyle.Children.Add(color);
        var sizePanel=new StackPanel{Margin=new Thickness(8,0,0,0)}; Row(sizePanel,"文字サイズ",s.Size); Grid.SetColumn(sizePanel,1); textStyle.Children.Add(sizePanel);
        settings.Children.Add(textStyle);
        // The placeholder comes first, followed by the installed families sorted by name; Distinct
        // drops duplicates. A saved font that is not installed is appended so that SelectedItem
        // can match it.
        var fonts = new[] { "共通設定" }.Concat(System.Windows.Media.Fonts.SystemFontFamilies.Select(x => x.Source).OrderBy(x => x)).Distinct().ToList(); if (!string.IsNullOrEmpty(old?.TextFont) && !fonts.Contains(old.TextFont)) fonts.Add(old.TextFont);
        s.Font=CompactCombo(fonts); s.Font.SelectedItem=string.IsNullOrEmpty(old?.TextFont)?"共通設定":old.TextFont;
        s.Font.ItemTemplate=EndpointTextTemplate(170); s.Font.SetBinding(ToolTipProperty,new Binding("SelectedItem"){Source=s.Font});
        Row(settings, "書体", s.Font);
        s.Aec = new CheckBox { Content = "AECを使用する", Foreground = Ink, IsChecked = old?.AecEnabled ?? true, MinHeight=30, Margin = new Thickness(0, 2, 0, 8) }; audioSettings.Children.Add(s.Aec);
        s.AecNote = new TextBlock { FontSize = 11, Foreground = Quiet, TextWrapping = TextWrapping.Wrap }; audioSettings.Children.Add(s.AecNote);
        // Both the delay and its caption go into a separate panel, AecParameters, so the panel can
        // be shown or hidden as a unit.
        var aec = new StackPanel(); s.AecParameters=aec; s.Delay = new TextBox { Text = (old?.ReferenceDelayMilliseconds ?? 0).ToString(), MinHeight=34, Padding=new Thickness(8), Background=Brushes.White, Foreground=Ink, ToolTip="入力音声の遅延を0～200msで補正します。"}; Row(aec, "入力の遅延補正（ms）", s.Delay); audioSettings.Children.Add(aec);
        // Turning AEC on or off rebuilds the endpoint list with no preferred id and channel 0,
        // then recomputes the gain state.
        s.Aec.Checked += (_, _) => { SetEndpoints(s, null, 0); UpdateGain(s); }; s.Aec.Unchecked += (_, _) => { SetEndpoints(s, null, 0); UpdateGain(s); };
        s.Sensitivity = new TextBox { Text=(old?.CrosstalkSensitivityDecibels??0).ToString(CultureInfo.CurrentCulture), MinHeight=34, Padding=new Thickness(8), Background=Brushes.White, Foreground=Ink, ToolTip="回り込み比較用 -20～+20 dB。通常0。変更確定後に自動で再接続して反映します。" };
        // The original MixerInput is captured in the click handler and passed to RemoveInput.
        s.RemoveInput = new Button { Content=new PackIcon{Kind=PackIconKind.Close,Width=20,Height=20}, ToolTip="この入力を外します。保存済みの発言は削除しません。", Width=34, Height=34, Margin=new Thickness(8,0,0,0), Padding=new Thickness(0), VerticalAlignment=VerticalAlignment.Center}; MixerConsoleStyle.Button(s.RemoveInput); s.RemoveInput.Foreground=ErrorBrush; s.RemoveInput.Click += (_, _) => RemoveInput(s, old); Grid.SetColumn(s.RemoveInput,2); title.Children.Add(s.RemoveInput); AutomationProperties.SetName(s.RemoveInput,$"入力{slot+1}を削除");
        details.Children.Add(DetailsButton("⚙  表示設定",settings));
        s.Error = new TextBlock();
        s.Error.SetResourceReference(StyleProperty, "AppValidationErrorTextStyle");
        var errorStyle = new Style(typeof(TextBlock), s.Error.TryFindResource("AppValidationErrorTextStyle") as Style);
        // The error text collapses while Text is empty. Since a new TextBlock's Text is empty, the
        // error line starts hidden and appears only once text is assigned.
        var emptyTrigger = new Trigger { Property = TextBlock.TextProperty, Value = "" };
        emptyTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        errorStyle.Triggers.Add(emptyTrigger);
        s.Error.Style = errorStyle;
        // MaxHeight 55 with automatic scrolling keeps a long error from growing the card.
        details.Children.Add(new ScrollViewer { Content=s.Error, MaxHeight=55, VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        // The "00" format zero-pads the one-based slot number, for example slot 0 displays as
        // "01".
        var number = new Border { Background = MixerConsoleStyle.RecognitionActive, CornerRadius=new CornerRadius(7), Padding=new Thickness(9,4,9,4), Margin=new Thickness(0,0,8,0), Child=new TextBlock{Text=$"{slot+1:00}",Foreground=Brushes.White,FontSize=19,FontWeight=FontWeights.SemiBold}}; DockPanel.SetDock(number,Dock.Left); title.Children.Add(number);
        // OriginalName is captured after the text is set. NameDirty is then true exactly while the
        // box differs from that starting text.
        s.NameHost = new Grid(); Grid.SetColumn(s.NameHost,1); s.Name.FontSize=18; s.Name.Padding=new Thickness(6,3,6,3); s.NameHost.Children.Add(s.Name); title.Children.Add(s.NameHost); s.OriginalName=s.Name.Text; s.Name.TextChanged+=(_,_)=>s.NameDirty=s.Name.Text!=s.OriginalName;
        // Inserting at index 1 places the heading between the title row and the Use checkbox.
        s.UnusedHeading = new TextBlock { Text="未使用",Foreground=Quiet,FontSize=12,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,12,0,0)}; panel.Children.Insert(1,s.UnusedHeading);
        // Escape restores the saved or default name and clears the dirty flag before dropping
        // focus. Enter only drops focus. In both cases, losing focus runs the commit handler
        // below.
        s.Name.PreviewKeyDown += (_, ev) => { if (ev.Key == Key.Escape) { s.Name.Text = old?.SpeakerName ?? $"話者{slot + 1}"; s.NameDirty = false; Keyboard.ClearFocus(); ev.Handled = true; } else if (ev.Key == Key.Enter) Keyboard.ClearFocus(); };
        // Committing a name runs Settings, RefreshReadout, SaveIfValid and Render, in that order.
        s.Name.LostKeyboardFocus += (_, _) => { Settings(); RefreshReadout(); SaveIfValid(); Render(); };
        // These values override the 30 px size and colour given when the icon was created.
        s.AvatarIcon.Height=s.AvatarIcon.Width=40; s.AvatarIcon.Foreground=MixerConsoleStyle.Color("#35515F");
        s.AvatarButton = new Button { Content=avatarVisual, Width=64, Height=64, Padding=new Thickness(3), Margin=new Thickness(0,0,10,0), ToolTip="クリックして話者アイコンを変更" };
        s.AvatarButton.Style=MixerConsoleStyle.AvatarButton;
        var iconMenu = new ContextMenu { Background=MixerConsoleStyle.Surface, Foreground=Ink,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,PlacementTarget=s.AvatarButton }; MixerConsoleStyle.Apply(iconMenu);
        // Each menu entry's IsEnabled is bound to the matching card button, so disabling a button
        // also disables its menu entry. Choosing an image and choosing a symbol both open
        // EditSpeakerIcon.
        var select=new MenuItem{Header="画像を選択…",ToolTip="この話者のアイコンに使うPNG・JPEG画像を選びます。"}; var clear=new MenuItem{Header="アイコンを削除",ToolTip="画像を外して標準アイコンに戻します。"}; var symbol=new MenuItem{Header="アイコンを選択…",ToolTip="人物・マイク・星などのアイコンから選びます。"}; symbol.SetBinding(IsEnabledProperty,new Binding("IsEnabled"){Source=s.SelectSymbol}); symbol.Click+=(_,_)=>{EditSpeakerIcon(s);}; select.SetBinding(IsEnabledProperty,new Binding("IsEnabled"){Source=s.SelectIcon}); clear.SetBinding(IsEnabledProperty,new Binding("IsEnabled"){Source=s.ClearIcon}); select.Click+=(_,_)=>{EditSpeakerIcon(s);}; clear.Click+=(_,_)=>{ApplyIcon(s,null);}; iconMenu.Items.Add(select);iconMenu.Items.Add(symbol);iconMenu.Items.Add(clear);
        // A left click opens the context menu below the avatar. Unloaded closes the menu so it
        // does not stay open after the card leaves the tree.
        s.AvatarButton.ContextMenu=iconMenu; s.AvatarButton.Click+=(_,_)=>{ iconMenu.IsOpen=true; }; s.AvatarButton.Unloaded+=(_,_)=>{iconMenu.IsOpen=false;}; AutomationProperties.SetName(s.AvatarButton,$"入力{slot+1}の話者アイコンを変更");
        var deviceRow=new DockPanel{Margin=new Thickness(0,6,0,6)}; DockPanel.SetDock(s.AvatarButton,Dock.Left); deviceRow.Children.Add(s.AvatarButton);
        s.DeviceButton=new Button{MinHeight=44,Padding=new Thickness(5),VerticalAlignment=VerticalAlignment.Center}; MixerConsoleStyle.Button(s.DeviceButton); s.DeviceButton.MinHeight=44;
        // When no endpoint is selected, the binding's TargetNullValue shows "デバイスを選択" instead of
        // an empty line.
        var stack=new StackPanel(); s.DeviceTitle=new TextBlock{Text="入力デバイス",FontSize=10,Foreground=Quiet,HorizontalAlignment=HorizontalAlignment.Center}; stack.Children.Add(s.DeviceTitle); var name=new TextBlock{FontSize=13,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center}; name.SetBinding(TextBlock.TextProperty,new Binding("SelectedItem.Name"){Source=s.Endpoint,TargetNullValue="デバイスを選択"}); stack.Children.Add(name);
        s.DeviceChannelText=new TextBlock{FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=MixerConsoleStyle.Accent,TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,2,0,0)}; stack.Children.Add(s.DeviceChannelText);
        s.DeviceButton.Content=stack;
        s.Channel.SelectionChanged += (_,_) => RefreshDeviceSelection(s); s.Endpoint.SelectionChanged += (_, _) => RefreshDeviceSelection(s);
        // Runs once at build time so the device button's channel text is set before any selection
        // change happens.
        RefreshDeviceSelection(s);
        AutomationProperties.SetName(s.DeviceButton,$"入力{slot+1}の音響設定"); s.DeviceButton.Click+=(_,_)=>EditSource(s); deviceRow.Children.Add(s.DeviceButton);
        // Index 0 puts the avatar and device row at the top of the detail stack, above the
        // language row.
        details.Children.Insert(0,deviceRow);
        s.GainScale = new Grid { IsHitTestVisible = false };
        // Each label's top margin is 172·(12-db)/42 px, matching the fader's 42 dB span. For
        // example, +12 sits at 0, 0 at about 49.1 and -30 at 172. The "+0;-0;0" format gives "+6",
        // "-6" and a plain "0".
        foreach(var db in new[]{12,6,0,-6,-12,-18,-24,-30}) s.GainScale.Children.Add(new TextBlock{Tag=db,Text=db.ToString("+0;-0;0"),FontSize=11,Foreground=Quiet,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,172*(12-db)/42.0,0,0)});
        // Inserted at index 0 in the fader's column, the scale draws beneath the slider. Because
        // it is not hit-test visible, clicks pass through to the fader.
        audio.Children.Insert(0,s.GainScale);
        // This panel, which includes the input and output level lines, replaces the text tooltip
        // assigned to the meter earlier.
        var meterTip=new StackPanel(); meterTip.Children.Add(new TextBlock{Text="緑：認識へ送る音 ／ 紫：抑制した音 ／ 濃い線：RMS"}); meterTip.Children.Add(levels); s.Meter.ToolTip=meterTip;
        s.StatusLine=new DockPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,5,0,6)};
        // The status line is placed directly after the recognition toggle, wherever that toggle
        // sits in the detail stack.
        s.State.FontSize=12; DockPanel.SetDock(s.State,Dock.Left); s.StatusLine.Children.Add(s.State); details.Children.Insert(details.Children.IndexOf(s.Recognize)+1,s.StatusLine);
        // settingsTabIndex is set before OpenSettings(null) is called. The Use checkbox stays in
        // the strip but is collapsed.
        s.AddInput = new Button { Content=new PackIcon{Kind=PackIconKind.Plus,Width=20,Height=20}, ToolTip="この枠にマイクまたは内部音の入力を追加します。", Width=34, Height=34, Padding=new Thickness(0), Margin=new Thickness(8,0,0,0), VerticalAlignment=VerticalAlignment.Center}; MixerConsoleStyle.Button(s.AddInput); s.AddInput.Click+=(_,_)=>{settingsTabIndex=2;OpenSettings(null);}; Grid.SetColumn(s.AddInput,2); title.Children.Add(s.AddInput); AutomationProperties.SetName(s.AddInput,$"入力{slot+1}を追加"); s.Use.Visibility=Visibility.Collapsed;
        // The handler is attached after the initial Value, so loading a saved gain does not record
        // an operation.
        s.Gain.ValueChanged += (_, _) => { Settings(); RecordOperation("ゲインを変更"); RefreshReadout(); };
        // The Checked and Unchecked handlers are identical. IsChecked is read inside the handler
        // to choose the recorded message. Saving is skipped until the view is loaded.
        s.Recognize.Checked += (_, _) => { UpdateRecognitionState(); Settings(); RecordOperation(s.Recognize.IsChecked == true ? "音声認識を再開" : "音声認識を一時停止"); RefreshReadout(); if (IsLoaded) SaveIfValid(); Render(); };
        s.Recognize.Unchecked += (_, _) => { UpdateRecognitionState(); Settings(); RecordOperation(s.Recognize.IsChecked == true ? "音声認識を再開" : "音声認識を一時停止"); RefreshReadout(); if (IsLoaded) SaveIfValid(); Render(); };
        // SaveLive runs only once the view is loaded and the loading flag is off. The task is
        // discarded and not awaited.
        s.Use.Checked += (_, _) => { UpdateRecognitionState(); Settings(); if(IsLoaded&&!loading)_=SaveLive(); RefreshReadout(); };
        s.Use.Unchecked += (_, _) => { UpdateRecognitionState(); Settings(); if(IsLoaded&&!loading)_=SaveLive(); RefreshReadout(); };
        // Opening the channel drop-down resets ChannelSelectionCanceled so that a new choice
        // counts again.
        s.Endpoint.SelectionChanged += (_, _) => UpdateGain(s); s.Kind.SelectionChanged += (_, _) => UpdateGain(s); s.Channel.DropDownOpened += (_, _) => s.ChannelSelectionCanceled = false;
        // For a Participant input the saved user code takes the endpoint-id slot; otherwise the
        // saved endpoint id and channel are passed. The endpoint SelectionChanged handlers are
        // already attached at this point.
        SetEndpoints(s, old?.Kind == MixerInputKind.Participant ? old.ParticipantUserCode : old?.EndpointId, old?.ChannelIndex ?? 0, false); UpdateGain(s);
        foreach (var box in new[] { s.Color, s.Font, s.SourceLanguage, s.TargetLanguage }) box.SelectionChanged += (_, _) => Settings();
        // These are added after the handlers above, so a change of Use runs both sets in
        // attachment order: Settings and RefreshReadout run twice.
        s.Use.Checked += (_, _) => { Settings(); RefreshReadout(); }; s.Use.Unchecked += (_, _) => { Settings(); RefreshReadout(); };
        // Selection alone commits only when the strip is not being loaded and focus is inside the
        // box. Closing the drop-down and losing focus also commit.
        s.Size.SelectionChanged += (_, _) => { if (LoadingStrip != s && s.Size.IsKeyboardFocusWithin) Settings(); };
        s.Size.DropDownClosed += (_, _) => Settings();
        // Typed text is rejected if it contains any character other than an ASCII digit.
        s.Size.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(ch => !char.IsAsciiDigit(ch));
        // A paste is cancelled unless its text parses as an int.
        DataObject.AddPastingHandler(s.Size, (_, e) => { var text=e.SourceDataObject.GetData(DataFormats.Text) as string; if(!int.TryParse(text,out int _))e.CancelCommand(); });
        // Top-row digit keys have virtual-key codes equal to '0'–'9' and pass through. Any other
        // key is swallowed unless it is Back, Delete, Left, Right, Tab or a keypad digit.
        s.Size.PreviewKeyDown += (_,e)=>{ if(!char.IsDigit((char)KeyInterop.VirtualKeyFromKey(e.Key)))e.Handled=e.Key is not Key.Back and not Key.Delete and not Key.Left and not Key.Right and not Key.Tab and not (>= Key.NumPad0 and <= Key.NumPad9); };
        s.Size.LostKeyboardFocus += (_, _) => { Settings(); RefreshReadout(); }; return s;
    }
}
