/*
 * Builds the settings page's whole visual tree in code. The root grid holds a title row above a
 * navigation pane, a splitter and a scrolling stack of section panels. Each control is wired to
 * handlers defined elsewhere in the partial class. Small static helpers create toggles and buttons
 * with their click handler attached, and stack children into grids or panels. The members assigned
 * here are what the rest of the class reads, so this must run before they are used.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalreLia.Contanst;
using ZalreLia.UI.Shared.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ContentControl = System.Windows.Controls.ContentControl;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Dock = System.Windows.Controls.Dock;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using GridSplitter = System.Windows.Controls.GridSplitter;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using NavigationView = Wpf.Ui.Controls.NavigationView;
using NavigationViewItem = Wpf.Ui.Controls.NavigationViewItem;
using NumberBox = Wpf.Ui.Controls.NumberBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using RowDefinition = System.Windows.Controls.RowDefinition;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using StackPanel = System.Windows.Controls.StackPanel;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using ToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ZalreLia;

public partial class UserControlSetting
{
    /// <summary>
    /// The pane, splitter and scroll viewer sit in row 1, columns 0 to 2. The expand button shares
    /// the pane's cell, aligned top-left so it overlays it. PreviousAndNext makes the splitter
    /// resize columns 0 and 2.
    /// </summary>
    private void InitializeComponent()
    {
        Loaded += UserControlSetting_Loaded;

        var rootGrid = new Grid();
        SectionNavigationColumn = new ColumnDefinition { Width = GridLength.Auto };
        SectionNavigationSplitterColumn = new ColumnDefinition { Width = GridLength.Auto };
        rootGrid.ColumnDefinitions.Add(SectionNavigationColumn);
        rootGrid.ColumnDefinitions.Add(SectionNavigationSplitterColumn);
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition());
        rootGrid.RowDefinitions.Add(AutoRow());
        rootGrid.RowDefinitions.Add(new RowDefinition());

        SettingsPageTitle = new TextBlock();
        Grid.SetColumnSpan(SettingsPageTitle, 3);
        Place(rootGrid, SettingsPageTitle, 0, 0);

        // Section navigation
        SectionNavigation = new NavigationView();
        NavigationAccount = CreateNavigationItem(SettingsSectionKey.Account);
        NavigationVoiceRecognition = CreateNavigationItem(SettingsSectionKey.VoiceRecognition);
        NavigationAiAssistant = CreateNavigationItem(SettingsSectionKey.AiAssistant);
        NavigationSubtitleBoard = CreateNavigationItem(SettingsSectionKey.SubtitleBoard);
        NavigationTextSettings = CreateNavigationItem(SettingsSectionKey.TextSettings);
        NavigationBackground = CreateNavigationItem(SettingsSectionKey.Background);
        NavigationNetwork = CreateNavigationItem(SettingsSectionKey.Network);
        SectionNavigation.MenuItems.Add(NavigationAccount);
        SectionNavigation.MenuItems.Add(NavigationVoiceRecognition);
        SectionNavigation.MenuItems.Add(NavigationAiAssistant);
        SectionNavigation.MenuItems.Add(NavigationSubtitleBoard);
        SectionNavigation.MenuItems.Add(NavigationTextSettings);
        SectionNavigation.MenuItems.Add(NavigationBackground);
        SectionNavigation.MenuItems.Add(NavigationNetwork);
        SectionNavigationPane = new Border { Child = SectionNavigation };
        Place(rootGrid, SectionNavigationPane, 1, 0);

        SectionNavigationSplitter = new GridSplitter
        {
            Width = 4,
            ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext
        };
        SectionNavigationSplitter.DragCompleted += SectionNavigationSplitter_DragCompleted;
        Place(rootGrid, SectionNavigationSplitter, 1, 1);

        SectionNavigationExpandButton = CreateButton(SectionNavigationExpandButton_Click, "»");
        SectionNavigationExpandButton.HorizontalAlignment = HorizontalAlignment.Left;
        SectionNavigationExpandButton.VerticalAlignment = VerticalAlignment.Top;
        Place(rootGrid, SectionNavigationExpandButton, 1, 0);

        var sectionsPanel = new StackPanel();
        _scrollViewer = new ScrollViewer { Content = sectionsPanel };
        _scrollViewer.ScrollChanged += SettingsViewportChanged;
        Place(rootGrid, _scrollViewer, 1, 2);

        // User information
        AvatarRow = AutoRow();
        GroupNameRow = AutoRow();
        GridUserInfo = new Grid();
        Avatar = new ImageBrush();
        var changeIconMenuItem = new MenuItem { Header = AvatarChooseFileText };
        changeIconMenuItem.Click += IconChangeClick;
        var removeIconMenuItem = new MenuItem { Header = AvatarRemoveText };
        removeIconMenuItem.Click += IconRemoveClick;
        ProfileAvatarMenuButton = CreateButton(AvatarMenuClick);
        ProfileAvatarMenuButton.Content = new Ellipse { Width = 64, Height = 64, Fill = Avatar };
        ProfileAvatarMenuButton.ContextMenu = new ContextMenu { Items = { changeIconMenuItem, removeIconMenuItem } };
        AddRow(GridUserInfo, ProfileAvatarMenuButton, AvatarRow);
        ProfileGroupName = new TextBlock();
        AddRow(GridUserInfo, Horizontal(ProfileGroupName, CreateButton(IconChangeClick, Properties.Resources.ChangeIcon)), GroupNameRow);
        GroupId = new TextBlock();
        GroupInfoRow = new Border { Child = GroupId };
        AddRow(GridUserInfo, GroupInfoRow);
        UserName = new TextBlock();
        AddRow(GridUserInfo, Horizontal(UserName, CreateButton(ChangeUserNameClick, Properties.Resources.ChangeUserName)));
        Email = new TextBlock();
        AddRow(GridUserInfo, Horizontal(Email, CreateButton(PasswordChangeClick, Properties.Resources.ChangePassword)));
        AddRow(GridUserInfo, CreateButton(DeleteAccountClick, Properties.Resources.DeleteAccount));
        UserInformationSection = new Grid();
        UserInformationSection.Children.Add(GridUserInfo);
        sectionsPanel.Children.Add(UserInformationSection);

        // Application settings
        BatterySaveModeToggle = CreateToggle(BatterySaveModeToggleClick, Properties.Resources.BatterySaveMode);
        WindowsStartupToggle = CreateToggle(WindowsStartupToggleClick, Properties.Resources.EnableWindowsStartup);
        AppSettingsSection = StackedGrid(BatterySaveModeToggle, WindowsStartupToggle);
        sectionsPanel.Children.Add(AppSettingsSection);

        // Audio devices
        AudioSettingsHeaderText = new TextBlock();
        AudioMicRow = AutoRow();
        AudioSystemOutRow = AutoRow();
        AudioAutoFollowRow = AutoRow();
        var audioDeviceGrid = new Grid();

        MicSelection = new AppComboBox();
        MicVolumeBar = new Border();
        MicRecommendedRangeBar = new Border();
        // The meters set the fill's Width from the left edge of a track of fixed height.
        MicVolumeFill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        MicVolumeMeterTrack = Overlay(new Grid { Height = 8 }, MicVolumeBar, MicRecommendedRangeBar, MicVolumeFill);
        MicRecommendedLabel = new TextBlock();
        MicVolumeMeterPanel = Stacked(MicVolumeMeterTrack, MicRecommendedLabel);
        MicVolumeLabel = new TextBlock();
        MicVolumeSlider = new System.Windows.Controls.Slider { Maximum = 100 };
        MicVolumeSlider.ValueChanged += MicValueChanged;
        MicVolumeText = new TextBlock();
        AddRow(
            audioDeviceGrid,
            Stacked(MicSelection, MicVolumeMeterPanel, MicVolumeLabel, MicVolumeSlider, MicVolumeText),
            AudioMicRow);

        SystemOutSelection = new AppComboBox();
        SpeekerAlert = new TextBlock();
        SystemVolumeMeterTrack = new Border();
        SystemVolumeFill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        SystemVolumeMeterPanel = Overlay(new Grid { Height = 8 }, SystemVolumeMeterTrack, SystemVolumeFill);
        AddRow(audioDeviceGrid, Stacked(SystemOutSelection, SpeekerAlert, SystemVolumeMeterPanel), AudioSystemOutRow);

        AudioDeviceAutoFollowOS = CreateToggle(AudioDeviceAutoFollowOSClick, Properties.Resources.AutoFollowOSAudioSettings);
        AddRow(audioDeviceGrid, AudioDeviceAutoFollowOS, AudioAutoFollowRow);

        CommonAudioDeviceSettingsCard = new Border { Child = Stacked(AudioSettingsHeaderText, audioDeviceGrid) };
        AudioSettingsSection = new Grid();
        AddRow(AudioSettingsSection, CommonAudioDeviceSettingsCard);
        AudioSettingsSection.IsVisibleChanged += AudioSettingsSection_IsVisibleChanged;
        sectionsPanel.Children.Add(AudioSettingsSection);

        // Recognition
        RecognitionSectionHeaderRow = AutoRow();
        RecognitionLanguageRow = AutoRow();
        RecognitionTranslationRow = AutoRow();
        RecognitionTranslationOptionsRow = AutoRow();
        RecognitionModelRow = AutoRow();
        RecognitionSeparationRow = AutoRow();
        RecognitionDiarizationRow = AutoRow();
        RecognitionAudioEventRow = AutoRow();
        var recognitionGrid = new Grid();
        recognitionGrid.RowDefinitions.Add(RecognitionSectionHeaderRow);

        LangSelection = new AppComboBox();
        LangSelection.SelectionChanged += LangChangeHandle;
        AddRow(recognitionGrid, LangSelection, RecognitionLanguageRow);

        TranslateLangSelection = new AppComboBox();
        TranslateLangSelection.SelectionChanged += TranslateLangChangeHandle;
        AddRow(recognitionGrid, TranslateLangSelection, RecognitionTranslationRow);

        AutoLangDetect = CreateToggle(AutoLangDetectClick, Properties.Resources.AutoLanguageSwitch);
        AutoLangDetectLayout = StackedGrid(AutoLangDetect);
        AllowEmoji = CreateToggle(AllowEmojiClick, Properties.Resources.ShowEmojiOnPanel);
        OnlyTranslate = CreateToggle(OnlyTranslateClick, Properties.Resources.ShowTranslationOnly);
        SpeakTranslatedText = CreateToggle(SpeakTranslatedTextClick, Properties.Resources.TranslatedSpeech);
        TranslatedSpeechSettingsRow = StackedGrid(SpeakTranslatedText);
        TranslateOptionLayout = StackedGrid(AutoLangDetectLayout, AllowEmoji, OnlyTranslate, TranslatedSpeechSettingsRow);
        AddRow(recognitionGrid, TranslateOptionLayout, RecognitionTranslationOptionsRow);

        RecognitionModel = new AppComboBox { DisplayMemberPath = "speech_model_name" };
        RecognitionModel.SelectionChanged += RecognitionModel_SelectionChanged;
        RegistMyengineBtn = CreateButton(MyEngineRegistClick, Properties.Resources.RegistMyEngine);
        AddRow(recognitionGrid, Stacked(RecognitionModel, RegistMyengineBtn), RecognitionModelRow);

        SeparationEditor = new SpeechSeparationSettingsControl();
        SeparateGrid = StackedGrid(SeparationEditor);
        AddRow(recognitionGrid, SeparateGrid, RecognitionSeparationRow);

        Diarization = CreateToggle(ClickDiarization, Properties.Resources.SpeakerSeparation);
        DiarizationRemainingTimeText = new TextBlock();
        DiarizationGrid = StackedGrid(Diarization, DiarizationRemainingTimeText);
        AddRow(recognitionGrid, DiarizationGrid, RecognitionDiarizationRow);

        AudioEventRecognitionToggle = CreateToggle(AudioEventRecognitionToggleClick, Properties.Resources.OnomatopoeiaDisplay);
        AudioEventSettingsRow = StackedGrid(AudioEventRecognitionToggle);
        AddRow(recognitionGrid, AudioEventSettingsRow, RecognitionAudioEventRow);
        // The recognition rows and the voice belong to the voice recognition section.
        AddRow(AudioSettingsSection, recognitionGrid);

        // AI assistant
        AIAssistantLabel = new TextBlock();
        DockPanel.SetDock(AIAssistantLabel, Dock.Top);
        AiFeaturesPanel = new DockPanel();
        AiFeaturesPanel.Children.Add(AIAssistantLabel);
        ChatGPTSummarize = CreateToggle(ChatGPTSummarizeClick, Properties.Resources.AISummary);
        ChatGPTShowOnlyOnExtractionBoard = CreateToggle(ChatGPTShowOnlyOnExtractionBoardClick, Properties.Resources.AISummaryDisplayOnBoardOnly);
        SummaryDisplayOptions = new Border { Child = ChatGPTShowOnlyOnExtractionBoard };
        ChatGPTGrid = StackedGrid(ChatGPTSummarize, SummaryDisplayOptions);
        AutoCorrect = CreateToggle(AutoCorrectClick, Properties.Resources.AIAutoSpeechCorrection);
        AutoCorrectGrid = StackedGrid(AutoCorrect);
        AISummaryGrid = StackedGrid(CreateButton(EditPromptClick, Properties.Resources.PromptEditing));
        AIAssistantGrid = StackedGrid(AiFeaturesPanel, ChatGPTGrid, AutoCorrectGrid, AISummaryGrid);
        sectionsPanel.Children.Add(AIAssistantGrid);

        // Speech synthesis
        SynthVoice = new AppComboBox();
        SynthVoiceSpeed = new AppComboBox();
        // The voice combos save through the same path as the font combos.
        SynthVoice.SelectionChanged += FontChanged;
        SynthVoiceSpeed.SelectionChanged += FontChanged;
        SpeechSynthesisSettingsSection = Stacked(SynthVoice, SynthVoiceSpeed);
        AddRow(AudioSettingsSection, SpeechSynthesisSettingsSection);

        // Background and sleep display
        BackgroundKindSelector = CreateBackgroundSelector(new[] { "なし", "画像・動画" });
        BackgroundMediaLayoutSelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardMediaLayout>());
        BackgroundMediaPath = new TextBox();
        BackgroundMediaHistoryButton = CreateButton(ChooseBackgroundHistoryClick, "履歴");
        BackgroundMediaDropZone = new Border
        {
            Child = Stacked(
                BackgroundMediaPath,
                CreateButton(ChooseBackgroundMediaClick, "ファイルを選択"),
                BackgroundMediaHistoryButton,
                CreateButton(ClearBackgroundMediaClick, Properties.Resources.DoClear))
        };
        AttachMediaDropHandlers(BackgroundMediaDropZone);
        BackgroundMediaRow = Stacked(BackgroundMediaLayoutSelector, BackgroundMediaDropZone);

        this.ColorPicker = new AppColorPicker();
        this.ColorPicker.SelectedColorChanged += ColorPickerChanged;
        OpacityValue = new TextBlock();
        Slider = new System.Windows.Controls.Slider { Maximum = 100 };
        Slider.ValueChanged += Opacity_ValueChanged;

        ColorCodingBackgroundLabel = new TextBlock();
        DarkColor = new RadioButton();
        DarkColor.Checked += AllowMultiColorClick;
        LightColor = new RadioButton();
        LightColor.Checked += AllowMultiColorClick;
        ColorCodingBackgroundOptions = new Grid();
        ColorCodingBackgroundOptions.Children.Add(Horizontal(DarkColor, LightColor));

        SleepDisplaySelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardSleepDisplay>());
        SleepAfterSecondsBox = new NumberBox();
        SleepAfterSecondsBox.ValueChanged += SleepAfterSecondsChanged;
        SleepTimeoutRow = StackedGrid(SleepAfterSecondsBox);
        ClearMessagesOnSleepSwitch = CreateToggle(ClearMessagesOnSleepClick, Properties.Resources.ClearDisplay);
        ClearMessagesOnSleepRow = StackedGrid(ClearMessagesOnSleepSwitch);

        ClockFontSelector = CreateBackgroundSelector();
        ClockTimeFormatSelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardClockTimeFormat>());
        ClockDateFormatSelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardClockDateFormat>());
        ClockProtectionSelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardClockProtection>());
        ClockMotionPreviewButton = CreateButton(ClockMotionPreviewClick, "プレビュー");
        ClockPreview = new BoardClockView();
        ClockSettingsRow = Stacked(
            ClockFontSelector,
            ClockTimeFormatSelector,
            ClockDateFormatSelector,
            ClockProtectionSelector,
            ClockMotionPreviewButton,
            ClockPreview);

        SleepMediaLayoutSelector = CreateBackgroundSelector(Enum.GetValues<Models.BoardMediaLayout>());
        SleepMediaPath = new TextBox();
        SleepMediaHistoryButton = CreateButton(ChooseSleepHistoryClick, "履歴");
        SleepMediaDropZone = new Border
        {
            Child = Stacked(
                SleepMediaPath,
                CreateButton(ChooseSleepMediaClick, "ファイルを選択"),
                SleepMediaHistoryButton,
                CreateButton(ClearSleepMediaClick, Properties.Resources.DoClear))
        };
        AttachMediaDropHandlers(SleepMediaDropZone);
        SleepMediaRow = Stacked(SleepMediaLayoutSelector, SleepMediaDropZone);

        BackgroundSettingsSection = Stacked(
            BackgroundKindSelector,
            BackgroundMediaRow,
            this.ColorPicker,
            OpacityValue,
            Slider,
            ColorCodingBackgroundLabel,
            ColorCodingBackgroundOptions,
            SleepDisplaySelector,
            SleepTimeoutRow,
            ClearMessagesOnSleepRow,
            ClockSettingsRow,
            SleepMediaRow);
        BackgroundSettingsSection.IsVisibleChanged += BackgroundSettingsVisibilityChanged;
        sectionsPanel.Children.Add(BackgroundSettingsSection);

        // Keywords (shown under Background)
        KeywordSettingsSection = new KeywordSettingsView();
        BackgroundSettingsSection.Children.Add(KeywordSettingsSection);

        // Subtitle board settings
        SubtitleOrTextSettingsIcon = new SymbolIcon();
        SubtitleOrTextSettingsTitle = new TextBlock();

        ColorCodingSettingsRow = AutoRow();
        ReceptionDesignSelection = new AppComboBox { SelectedValuePath = "Id", DisplayMemberPath = "Name" };
        ReceptionDesignSelection.SelectionChanged += ReceptionDesignSelection_SelectionChanged;
        ReceptionDesignSettingRow = StackedGrid(ReceptionDesignSelection);
        AllowHeader = CreateToggle(AllowHeaderClick, Properties.Resources.ShowMeetingNameOnPanel);
        MeetingNameSettingsRow = StackedGrid(AllowHeader);
        AllowUserName = CreateToggle(AllowUserNameClick, Properties.Resources.ShowSpeaker);
        AllowSpliteLine = CreateToggle(AllowSpliteLineClick, Properties.Resources.ShowSpliteLine);
        ColorCodingLabel = new Grid();
        AllowMultiColor = CreateToggle(AllowMultiColorClick, Properties.Resources.ColorCodingMessagesByUser);
        ColorCodingToggleRow = StackedGrid(AllowMultiColor);
        AllowWhiteBoard = CreateToggle(AllowWhiteBoardClick, Properties.Resources.AllowWhiteBoard);
        HideEditingWindowMode = CreateToggle(HideEditingWindowModeClick, Properties.Resources.MessageEditingWindowHiddenModeTitle);
        DisableEditColor = CreateToggle(ClickDisableEditColor, Properties.Resources.EditedRemarks);
        ShowTaskbarWhenMaximized = CreateToggle(ShowTaskbarWhenMaximizedClick);
        FullScreenQuietMode = CreateToggle(FullScreenQuietModeClick);
        // UIOptionInit puts these label texts into the control's resources.
        FullScreenQuietMode.SetResourceReference(ContentControl.ContentProperty, "FullScreenQuietModeLabel");
        ShowTaskbarWhenMaximized.SetResourceReference(ContentControl.ContentProperty, "ShowTaskbarWhenMaximizedLabel");
        FullScreenQuietModeHintText = new TextBlock();
        RemarkMarginSize = new NumberBox();
        RemarkMarginSize.ValueChanged += RemarkMarginChanged;
        RemarkMarginSize.KeyDown += FontSizeKeyDown;

        SubtitleBoardSettingsContent = new Grid();
        // A header row first: UpdateModeSpecificSettingsVisibility sizes row 2, the meeting-name row.
        SubtitleBoardSettingsContent.RowDefinitions.Add(AutoRow());
        AddRow(SubtitleBoardSettingsContent, ReceptionDesignSettingRow);
        AddRow(SubtitleBoardSettingsContent, MeetingNameSettingsRow);
        AddRow(SubtitleBoardSettingsContent, AllowUserName);
        AddRow(SubtitleBoardSettingsContent, AllowSpliteLine);
        AddRow(SubtitleBoardSettingsContent, Stacked(ColorCodingLabel, ColorCodingToggleRow), ColorCodingSettingsRow);
        AddRow(SubtitleBoardSettingsContent, AllowWhiteBoard);
        AddRow(SubtitleBoardSettingsContent, HideEditingWindowMode);
        AddRow(SubtitleBoardSettingsContent, DisableEditColor);
        AddRow(SubtitleBoardSettingsContent, ShowTaskbarWhenMaximized);
        AddRow(SubtitleBoardSettingsContent, FullScreenQuietMode);
        AddRow(SubtitleBoardSettingsContent, FullScreenQuietModeHintText);
        AddRow(SubtitleBoardSettingsContent, RemarkMarginSize);

        // Caption text settings
        TextFontSize = CreateFontSizeBox();
        FontsSelection = new AppComboBox();
        FontsSelection.SelectionChanged += FontChanged;
        TextColorPicker = new AppColorPicker();
        TextColorPicker.SelectedColorChanged += TextColorPickerChanged;
        NoneAllowOpacity = CreateToggle(NoneAllowOpacityClick, Properties.Resources.TextNotTransparent);
        AllowStroke = CreateToggle(AllowStrokeClick, Properties.Resources.BorderMode);
        StrokeColorPicker = new AppColorPicker();
        StrokeColorPicker.SelectedColorChanged += StrokeColorPickerChanged;
        AllowRuby = CreateToggle(RubyDisplayClick, "ルビを表示");
        CaptionOrientationSelection = new AppComboBox { Items = { "横書き", "縦書き", "縦書き（原稿用紙）" } };
        CaptionOrientationSelection.SelectionChanged += CaptionOrientationChanged;
        TranslateTextFontSize = CreateFontSizeBox();
        TranslateFontsSelection = new AppComboBox();
        TranslateFontsSelection.SelectionChanged += FontChanged;
        TranslateTextColorPicker = new AppColorPicker();
        TranslateTextColorPicker.SelectedColorChanged += TextColorPickerChanged;
        NoneAllowTranslateOpacity = CreateToggle(NoneAllowOpacityClick, Properties.Resources.TextNotTransparent);
        AllowTranslateStroke = CreateToggle(AllowStrokeClick, Properties.Resources.BorderMode);
        TranslateStrokeColorPicker = new AppColorPicker();
        TranslateStrokeColorPicker.SelectedColorChanged += StrokeColorPickerChanged;
        AllowTranslateRuby = CreateToggle(RubyDisplayClick, "ルビを表示");
        TextSettingsContent = StackedGrid(
            TextFontSize,
            FontsSelection,
            TextColorPicker,
            NoneAllowOpacity,
            AllowStroke,
            StrokeColorPicker,
            AllowRuby,
            CaptionOrientationSelection,
            TranslateTextFontSize,
            TranslateFontsSelection,
            TranslateTextColorPicker,
            NoneAllowTranslateOpacity,
            AllowTranslateStroke,
            TranslateStrokeColorPicker,
            AllowTranslateRuby);

        UiSettingsSection = StackedGrid(
            Horizontal(SubtitleOrTextSettingsIcon, SubtitleOrTextSettingsTitle),
            SubtitleBoardSettingsContent,
            TextSettingsContent);
        sectionsPanel.Children.Add(UiSettingsSection);

        // Network
        ProxyEnable = CreateToggle(ProxyEnableClick, Properties.Resources.UseProxyInApp);
        Host = new TextBox();
        Host.TextChanged += HostChanged;
        Port = new TextBox();
        Port.TextChanged += PortChanged;
        User = new TextBox();
        User.TextChanged += UserChanged;
        Password = new TextBox();
        Password.TextChanged += PasswordChanged;
        UseDefaultCredentialsForManualProxy = CreateToggle(UseDefaultCredentialsForManualProxyClick, Properties.Resources.WindowsDefaultCredentialsLabel);
        ManualProxyOptions = new Border
        {
            Child = Stacked(Host, Port, User, Password, UseDefaultCredentialsForManualProxy)
        };
        NetworkGrid = StackedGrid(ProxyEnable, ManualProxyOptions);
        sectionsPanel.Children.Add(NetworkGrid);

        // Legal documents and version
        // Hyperlink_RequestNavigate tells the links apart by Name; RequestNavigate is raised only
        // when NavigateUri is set.
        LinkTerms = new Hyperlink(new Run(Properties.Resources.TermsOfService)) { Name = "LinkTerms", NavigateUri = new Uri("https://vendor.example/terms-p", UriKind.RelativeOrAbsolute) };
        LinkTerms.RequestNavigate += Hyperlink_RequestNavigate;
        Terms = new TextBlock(LinkTerms);
        LinkPolicy = new Hyperlink(new Run(Properties.Resources.PrivacyPolicy)) { Name = "LinkPolicy", NavigateUri = new Uri("https://vendor.example/policy", UriKind.RelativeOrAbsolute) };
        LinkPolicy.RequestNavigate += Hyperlink_RequestNavigate;
        Policy = new TextBlock(LinkPolicy);
        LinkLicense = new Hyperlink(new Run(Properties.Resources.License)) { Name = "LinkLicense", NavigateUri = new Uri("license.html", UriKind.RelativeOrAbsolute) };
        LinkLicense.RequestNavigate += Hyperlink_RequestNavigate;
        License = new TextBlock(LinkLicense);
        version = new TextBlock();
        WhatsNewButton = CreateButton(WhatsNewClick);
        CheckConnectionBtn = CreateButton(CheckConnectionClick, Properties.Resources.ConnectionCheck);
        DefaultBtn = CreateButton(DefaultLocationClick, Properties.Resources.InitializePanelSettings);
        ResetBackgroundBtn = CreateButton(ResetBackgroundClick, Properties.Resources.InitializeSettings);
        LegalDocumentsSection = StackedGrid(
            Terms,
            Policy,
            License,
            version,
            WhatsNewButton);
        sectionsPanel.Children.Add(LegalDocumentsSection);
        // These three follow their own sections (Network, subtitle board, Background).
        sectionsPanel.Children.Add(Stacked(CheckConnectionBtn, DefaultBtn, ResetBackgroundBtn));

        Content = rootGrid;
    }

    private NavigationViewItem CreateNavigationItem(SettingsSectionKey section)
    {
        // SectionNavigationItem_Click reads the key from Tag, and the page title is the item's
        // Content.
        var item = new NavigationViewItem { Tag = section, Content = SectionTitle(section) };
        item.Click += SectionNavigationItem_Click;
        return item;
    }

    /// <summary>
    /// The background code casts SelectedIndex to each enum, so the items follow the enum order.
    /// </summary>
    private AppComboBox CreateBackgroundSelector(System.Collections.IEnumerable? items = null)
    {
        var selector = new AppComboBox();
        foreach (var item in items ?? Array.Empty<object>())
            selector.Items.Add(item);
        selector.SelectionChanged += BackgroundSelectionChanged;
        return selector;
    }

    private static string SectionTitle(SettingsSectionKey section) => section switch
    {
        SettingsSectionKey.Account => Properties.Resources.Account,
        SettingsSectionKey.VoiceRecognition => Properties.Resources.SpeechRecognitionSettings,
        SettingsSectionKey.AiAssistant => Properties.Resources.AIAssistant,
        SettingsSectionKey.SubtitleBoard => Properties.Resources.DesktopSubtitleSettings,
        SettingsSectionKey.TextSettings => Properties.Resources.PanelText,
        SettingsSectionKey.Background => Properties.Resources.BackgroundTheme,
        _ => Properties.Resources.NetworkSettings
    };

    private NumberBox CreateFontSizeBox()
    {
        var box = new NumberBox();
        box.ValueChanged += FontSizeChanged;
        box.KeyDown += FontSizeKeyDown;
        return box;
    }

    /// <summary>
    /// Enter and over share one handler, so the drop feedback is set as soon as a drag arrives and
    /// again while it moves.
    /// </summary>
    private void AttachMediaDropHandlers(Border dropZone)
    {
        dropZone.AllowDrop = true;
        dropZone.PreviewDragEnter += BoardMediaDragOver;
        dropZone.PreviewDragOver += BoardMediaDragOver;
        dropZone.PreviewDragLeave += BoardMediaDragLeave;
        dropZone.PreviewDrop += BoardMediaDrop;
    }

    private static ToggleSwitch CreateToggle(RoutedEventHandler handler, object? content = null)
    {
        var toggle = new ToggleSwitch { Content = content };
        toggle.Click += handler;
        return toggle;
    }

    private static Button CreateButton(RoutedEventHandler handler, object? content = null)
    {
        var button = new Button { Content = content };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Auto height sizes a row to its content, so hidden children collapse the row.
    /// </summary>
    private static RowDefinition AutoRow() => new() { Height = GridLength.Auto };

    private static void AddRow(Grid grid, UIElement child, RowDefinition? row = null)
    {
        // A named row lets other code adjust that row later. The child always goes into the row
        // just appended, so a grid given an extra row beforehand, as the recognition header row
        // is, starts its children one row lower.
        grid.RowDefinitions.Add(row ?? AutoRow());
        Grid.SetRow(child, grid.RowDefinitions.Count - 1);
        grid.Children.Add(child);
    }

    private static void Place(Grid grid, UIElement child, int row, int column)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    private static Grid StackedGrid(params UIElement[] children)
    {
        var grid = new Grid();
        foreach (UIElement child in children)
            AddRow(grid, child);
        return grid;
    }

    /// <summary>
    /// No rows are set, so all children share one cell and draw over one another, later ones on
    /// top.
    /// </summary>
    private static Grid Overlay(Grid grid, params UIElement[] children)
    {
        foreach (UIElement child in children)
            grid.Children.Add(child);
        return grid;
    }

    private static StackPanel Stacked(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (UIElement child in children)
            panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Horizontal(params UIElement[] children)
    {
        StackPanel panel = Stacked(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }
}
