/*
 * Builds a two-column settings page for caption windows entirely in code. The left column holds
 * one card per board returned by the boards delegate, followed by an add button, and the right
 * column holds a form that edits the selected board's settings. Refresh rebuilds both columns from
 * scratch, while BuildDetails rebuilds only the form. Every form edit writes into the board's
 * Settings object and then goes through Commit, which calls the save delegate and updates the
 * existing cards in place. While the control is loaded, a half-second dispatcher timer keeps the
 * visible/hidden indicators and the rename header status current. All button actions run through
 * Execute, so thrown exceptions become snackbar messages, and the disposed flag and the current
 * delegate gate every entry point.
 */
using MaterialDesignThemes.Wpf;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;
using PanelStream = ZalreLia.PanelStream;
using AppResources = ZalreLia.Properties.Resources;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using Wpf.Ui.Controls;
using ZalreLia.Audio.Mixer;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.UI.MultiWindow;

internal sealed class MultiWindowView : UserControl, IDisposable
{
    static readonly Brush Ink = Brushes.DarkSlateGray;
    /// <summary>
    /// Sorted, de-duplicated list of installed font family names. It is filled on the first FontRow
    /// call and then shared by every instance of the view.
    /// </summary>
    private static string[]? availableFonts;
    /// <summary>
    /// Host-supplied callbacks. The view keeps no board list of its own and asks boards() again on
    /// each Refresh, and it changes windows only through save, show, hide, add and remove.
    /// </summary>
    private readonly Func<IReadOnlyList<MultiWindowBoard>> boards;
    /// <summary>
    /// Read on every build, and decides whether the mixer input and layout controls are created at
    /// all.
    /// </summary>
    private readonly Func<bool> mixer;
    private readonly Func<IReadOnlyList<MixerInput>> inputs;
    private readonly Action<MultiWindowBoard> save;
    private readonly Action<MultiWindowBoard> show;
    private readonly Action<MultiWindowBoard> hide;
    private readonly Action<MultiWindowBoard> remove;
    private readonly Func<MultiWindowBoard, int> add;
    /// <summary>
    /// Gate checked before any rebuild, commit or status update; when it returns false the view
    /// does nothing. The constructor makes it always true when none is passed.
    /// </summary>
    private readonly Func<bool> current;
    private readonly StackPanel cards = new();
    private readonly StackPanel details = new();
    private readonly Grid body = new();
    /// <summary>
    /// Shows how many boards, other than the Index 0 board and deleted ones, exist.
    /// </summary>
    private readonly TextBlock presetCount = new()
    {
        Name = "MultiWindowPresetCount",
        FontSize = 12,
        Foreground = Brushes.DimGray,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(8, 3, 0, 0)
    };
    private readonly TextBlock mode = new()
    {
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(45, 149, 124))
    };
    private readonly DispatcherTimer timer;
    /// <summary>
    /// One entry per card built by the last Refresh, holding the controls that Commit and
    /// UpdateStatuses rewrite in place. Visibility is null for the board with Index 0, which gets
    /// no action buttons.
    /// </summary>
    private readonly List<(MultiWindowBoard Board, TextBlock Name, TextBlock Type, TextBlock Status,
        Border Indicator, Button? Visibility)> cardViews = new();
    /// <summary>
    /// Board whose settings fill the right column, or null when boards() returned nothing.
    /// </summary>
    private MultiWindowBoard? selected;
    private MultiWindowRenameHeader? renameHeader;
    /// <summary>
    /// Board Index, not list position, of the selected card. Refresh corrects it when no board has
    /// that Index.
    /// </summary>
    private int selection;
    /// <summary>
    /// True while BuildDetails is creating controls, so the change events raised by assigning their
    /// initial values are not committed.
    /// </summary>
    private bool building;
    private bool disposed;

    internal MultiWindowView(Func<IReadOnlyList<MultiWindowBoard>> boards, Func<bool> mixer,
        Func<IReadOnlyList<MixerInput>> inputs, Action<MultiWindowBoard> save,
        Action<MultiWindowBoard> show, Action<MultiWindowBoard> hide,
        Func<MultiWindowBoard, int> add, Action<MultiWindowBoard> remove,
        Func<bool>? current = null)
    {
        // The card button styles and font combo templates looked up later with FindResource come
        // from this dictionary. It must be merged before the first Refresh, since FindResource
        // throws when a key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/FenveRix;component/UI/MultiWindow/MultiWindowCardStyles.xaml",
                UriKind.Relative)
        });
        this.boards = boards;
        this.mixer = mixer;
        this.inputs = inputs;
        this.save = save;
        this.show = show;
        this.hide = hide;
        this.add = add;
        this.remove = remove;
        this.current = current ?? (() => true);
        Foreground = Ink;
        Background = new SolidColorBrush(Color.FromRgb(247, 249, 250));

        var root = new DockPanel { Margin = new Thickness(27, 0, 27, 24) };
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        var titleBlock = new StackPanel();
        var titleRow = new Grid { Height = 58 };
        var title = new TextBlock { Name = "MultiWindowPageTitle", Text = MultiWindowText.Title, Margin = new Thickness(0, 0, 0, 14) };
        title.SetResourceReference(Control.StyleProperty, "AppPageTitleTextStyle");
        titleRow.Children.Add(title);
        titleBlock.Children.Add(titleRow);
        titleBlock.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(183, 183, 183)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 8),
            Child = mode
        });
        heading.Children.Add(titleBlock);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);

        // These star widths hold only until ArrangeColumns runs, which replaces the first column
        // with a fixed width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var listHeader = new Grid { Margin = new Thickness(0, 0, 12, 12) };
        listHeader.ColumnDefinitions.Add(new ColumnDefinition());
        listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var listTitle = SectionTitle(MultiWindowText.WindowList);
        listTitle.Name = "MultiWindowListTitle";
        listTitle.Margin = new Thickness(0);
        listHeader.Children.Add(listTitle);
        Grid.SetColumn(presetCount, 1);
        listHeader.Children.Add(presetCount);
        var settingsTitle = SectionTitle(MultiWindowText.Settings);
        settingsTitle.Name = "MultiWindowSettingsTitle";
        settingsTitle.Margin = new Thickness(12, 0, 0, 12);
        Grid.SetColumn(settingsTitle, 1);
        body.Children.Add(listHeader);
        body.Children.Add(settingsTitle);

        // Both columns scroll vertically only, so their content is held to the column width and
        // long names and labels wrap instead of widening the page.
        var left = new ScrollViewer
        {
            Name = "MultiWindowListScroll",
            Content = cards,
            Padding = new Thickness(0, 0, 12, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var scroll = new ScrollViewer
        {
            Name = "MultiWindowSettingsScroll",
            Content = details,
            Padding = new Thickness(0, 0, 12, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetRow(left, 1);
        Grid.SetRow(scroll, 1);
        Grid.SetColumn(scroll, 1);
        body.Children.Add(left);
        body.Children.Add(scroll);

        root.Children.Add(body);
        Content = root;
        // Every resize recomputes the list column width.
        SizeChanged += (_, _) => ArrangeColumns();
        // Polls window visibility every 500 ms at Background priority. The timer runs only between
        // Loaded and Unloaded, and Dispose stops it for good.
        timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        timer.Tick += (_, _) => UpdateStatuses();
        // Every Loaded event rebuilds the page from boards() before the timer starts, so the first
        // tick already has cards to update.
        Loaded += (_, _) =>
        {
            Refresh();
            timer.Start();
        };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Gives the list column 34% of the page width, clamped to 240–340 pixels, and the settings
    /// column the rest. A 900-pixel page gives 306, a 600-pixel page gives 240 (204 clamped up),
    /// and a 1200-pixel page gives 340 (408 clamped down).
    /// </summary>
    private void ArrangeColumns()
    {
        body.ColumnDefinitions[0].Width = new GridLength(
            Math.Clamp(ActualWidth * 0.34, 240, 340));
        body.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Takes a board Index, not a list position. The value is checked against the actual boards on
    /// the Refresh that follows.
    /// </summary>
    internal void Select(int index)
    {
        selection = index;
        Refresh();
    }

    internal int SelectedIndex => selection;
    internal IReadOnlyList<MultiWindowBoard> Boards => boards();

    /// <summary>
    /// Throws away and rebuilds every card, the add button and the settings form. Any control
    /// reference taken before this call is stale afterwards.
    /// </summary>
    internal void Refresh()
    {
        if (disposed || !current()) return;
        var all = boards();
        // The board with Index 0 and boards flagged as deleted are not counted, and the
        // denominator is fixed at 10.
        presetCount.Text = all.Count(board => board.Index != 0
            && !board.Settings.IsDeleted) + " / " + 10;
        // Falls back to the first board when no board has the stored Index, and selection is then
        // rewritten to match. With boards 0, 2 and 5 and a selection of 3, board 0 is selected and
        // selection becomes 0. An empty list leaves selected null and selection 0.
        selected = all.FirstOrDefault(x => x.Index == selection) ?? all.FirstOrDefault();
        selection = selected?.Index ?? 0;
        mode.Text = mixer() ? MultiWindowText.MixerMode : MultiWindowText.StandardMode;
        // cardViews is cleared together with the cards so that status and commit updates never
        // touch controls that are no longer shown.
        cards.Children.Clear();
        cardViews.Clear();
        foreach (var board in all)
        {
            var text = new StackPanel();
            var name = new TextBlock
            {
                Text = board.Name,
                    Foreground = Ink,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                    ToolTip = board.Name,
                    VerticalAlignment = VerticalAlignment.Center
            };
            var nameRow = new DockPanel { MinHeight = 28 };
            Button? visibilityButton = null;
            // Only boards other than Index 0 get show/hide and delete buttons; the main board's
            // card has just its name, status and summary.
            if (board.Index != 0)
            {
                var actions = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Picks hide or show from the board's current Visible flag, then rebuilds. The eye
                // icon itself is not set here; UpdateStatuses fills it in.
                visibilityButton = CardIconAction(() =>
                {
                    if (board.Visible) hide(board);
                    else show(board);
                    Refresh();
                }, MultiWindowText.Show, false);
                visibilityButton.Name = "MultiWindowVisibility" + board.Index;
                actions.Children.Add(visibilityButton);
                var removeButton = CardIconAction(() =>
                {
                    remove(board);
                    Refresh();
                }, MultiWindowText.Remove, true);
                removeButton.Name = "RemoveMultiWindow" + board.Index;
                removeButton.Margin = new Thickness(8, 0, 0, 0);
                removeButton.Content = CardSymbol(SymbolRegular.Delete24, 18);
                actions.Children.Add(removeButton);
                DockPanel.SetDock(actions, Dock.Right);
                nameRow.Children.Add(actions);
            }
            var settingsIcon = new PackIcon
            {
                Kind = PackIconKind.TuneVariant,
                Width = 20,
                Height = 20,
                Foreground = Ink,
                Margin = new Thickness(0, 4, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(settingsIcon, Dock.Left);
            nameRow.Children.Add(settingsIcon);
            nameRow.Children.Add(name);
            text.Children.Add(nameRow);
            var status = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            // The border wraps the status text so UpdateStatuses can set its background. The
            // 28-pixel left margin lines it up under the name, past the 20-pixel settings icon and
            // its 8-pixel gap.
            var indicator = new Border
            {
                    Child = status,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(28, 5, 0, 7)
            };
            text.Children.Add(indicator);
            var type = new TextBlock
            {
                Text = Summary(board),
                Foreground = Brushes.DimGray,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(28, 0, 0, 0)
            };
            text.Children.Add(type);
            var card = Card(text);
            card.Padding = new Thickness(14);
            card.CornerRadius = new CornerRadius(10);
            card.Name = "MultiWindowCard" + board.Index;
            card.Focusable = true;
            card.Cursor = Cursors.Hand;
            card.ToolTip = MultiWindowText.Settings;
            card.Margin = new Thickness(0, 0, 0, 10);
            // Highlight reflects the selection at the time Refresh ran. Changing the selection
            // always goes through Select, which rebuilds the cards.
            card.BorderBrush = board.Index == selection ? Brushes.Teal : Brushes.LightGray;
            card.BorderThickness = new Thickness(1);
            card.Background = board.Index == selection
                ? new SolidColorBrush(Color.FromRgb(239, 250, 246))
                : Brushes.White;
            card.MouseLeftButtonUp += (_, _) => SelectCard();
            // Only keys aimed at the card itself select it, so Enter or Space pressed on a nested
            // delete or visibility button is left to that button.
            card.KeyDown += (_, args) =>
            {
                if (ReferenceEquals(args.OriginalSource, card)
                    && args.Key is Key.Enter or Key.Space)
                {
                    SelectCard();
                    args.Handled = true;
                }
            };
            AutomationProperties.SetName(card, board.Name + " · " + MultiWindowText.Settings);
            cards.Children.Add(card);
            cardViews.Add((board, name, type, status, indicator, visibilityButton));
            // Local function capturing this iteration's board, so each card selects its own Index.
            void SelectCard() => Select(board.Index);
        }

        // add receives null here. A negative return leaves both selection and page unchanged;
        // otherwise the returned Index becomes the selection before the rebuild.
        var add_button = Action("", () =>
        {
            var createdIndex = add(null);
            if (createdIndex >= 0)
            {
                selection = createdIndex;
                Refresh();
            }
        }, MultiWindowText.Add);
        add_button.Name = "AddMultiWindowButton";
        add_button.Margin = new Thickness(0, 4, 0, 0);
        add_button.MinHeight = 38;
        add_button.BorderBrush = Brushes.Teal;
        var addContent = new DockPanel();
        var addIcon = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = SymbolRegular.AddCircle24,
            FontSize = 20,
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(addIcon, Dock.Left);
        addContent.Children.Add(addIcon);
        addContent.Children.Add(new TextBlock
        {
            Text = MultiWindowText.Add,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        add_button.Content = addContent;
        AutomationProperties.SetName(add_button, MultiWindowText.Add);
        cards.Children.Add(add_button);
        // The form is built for the board chosen above, statuses fill the freshly made cards, and
        // column widths are set last.
        BuildDetails();
        UpdateStatuses();
        ArrangeColumns();
    }

    /// <summary>
    /// Builds the one-line card summary: "audio · layout · language" in mixer mode, "speech ·
    /// language" otherwise. The language part is the inherit text for the main board or when
    /// IsTranslationEnable is null, the original text when it is false, and otherwise the name of
    /// TranslationLang, with a missing value read as 0.
    /// </summary>
    private string Summary(MultiWindowBoard board)
    {
        var language = board.Index != 0 && board.Settings.IsTranslationEnable is not null
            ? board.Settings.IsTranslationEnable == false
                ? MultiWindowText.Original
                : ((LangEnumes)board.Settings.TranslationLang.GetValueOrDefault()).GetLangName()
            : MultiWindowText.Inherit;
        if (!mixer()) return MultiWindowText.AllSpeech + " · " + language;
        // Mixer slots are zero-based but shown one-based with two digits, so slots [0, 3] become
        // "01, 04". A null list means all inputs.
        var audio = board.Settings.SelectedMixerInputs is null
            ? MultiWindowText.AllInputs
            : string.Join(", ", board.Settings.SelectedMixerInputs.Select(slot => (slot + 1).ToString("00")));
        // A board without its own layout uses the global mixer display mode, and any mode other
        // than Integrated is shown as split. Slots [0, 3], no layout override with a global
        // Integrated mode, and IsTranslationEnable false give "01, 04 · Integrated · Original" in
        // the localized texts.
        return audio + " · " + (board.Settings.MixerLayout
            ?? AppContext.Settings.RecordingSetting.Mixer.DisplayMode) switch
        {
            ZalreLia.Audio.Mixer.MixerDisplayMode.Integrated => MultiWindowText.Integrated,
            _ => MultiWindowText.Split
        } + " · " + language;
    }

    /// <summary>
    /// Rebuilds the right-hand form for selected, expanding the text settings only when
    /// keepTextSettingsOpen is true. Every handler edits the same Settings object in place and then
    /// calls Commit. building stays true for the whole build so that initial-value events are
    /// ignored, and it is reset on both exits.
    /// </summary>
    private void BuildDetails(bool keepTextSettingsOpen = false)
    {
        building = true;
        details.Children.Clear();
        if (selected is null)
        {
            building = false;
            return;
        }

        var board = selected;
        var setting = board.Settings;
        var form = new StackPanel();
        details.Children.Add(Card(form));
        // The rename callback reports whether the new name was saved. A deleted board, a build in
        // progress or an inactive view rejects the name without touching the setting. A failed
        // commit restores the previous name so the setting matches what was saved.
        renameHeader = new MultiWindowRenameHeader(board, value =>
        {
            if (building || disposed || !current() || board.Settings.IsDeleted) return false;
            var previous = setting.Name;
            setting.Name = value;
            if (Commit(board)) return true;
            setting.Name = previous;
            return false;
        });
        form.Children.Add(renameHeader);
        form.Children.Add(new Border
        {
            Height = 1,
            Background = Brushes.LightGray,
            Margin = new Thickness(0, 14, 0, 8)
        });

        // Holds the speaker-name option. It is shown outside mixer mode, and in mixer mode only
        // for the integrated layout; the layout combo toggles it directly afterwards.
        var speakerOptions = new StackPanel { Name = "SpeakerNameOnChangeSettings" };
        speakerOptions.Visibility = mixer() && (setting.MixerLayout
            ?? AppContext.Settings.RecordingSetting.Mixer.DisplayMode) != MixerDisplayMode.Integrated
            ? Visibility.Collapsed : Visibility.Visible;
        if (mixer())
        {
            var inputSelection = new StackPanel { Name = "MixerInputSelection" };
            // A null SelectedMixerInputs means every input; a list, even an empty one, means only
            // the listed slots.
            var all = new System.Windows.Controls.RadioButton
            {
                Foreground = Ink,
                Content = MultiWindowText.AllInputs,
                ToolTip = ToolTipTextExtension.GetText("MultiWindowAllInputs"),
                IsChecked = setting.SelectedMixerInputs is null,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var choose = new System.Windows.Controls.RadioButton
            {
                Foreground = Ink,
                Content = MultiWindowText.ChooseInputs,
                ToolTip = ToolTipTextExtension.GetText("MultiWindowChooseInputs"),
                IsChecked = setting.SelectedMixerInputs is not null,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var choices = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                IsEnabled = setting.SelectedMixerInputs is not null
            };
            // Switching to all inputs drops the slot list entirely rather than filling it.
            all.Click += (_, _) =>
            {
                choose.IsChecked = false;
                setting.SelectedMixerInputs = null;
                choices.IsEnabled = false;
                Commit(board);
            };
            // Switching to chosen inputs seeds the list with every current input's slot (its
            // UiSlot, or its position when that is unset), so the switch deselects nothing; an
            // existing list is kept. The form is then rebuilt so the checkboxes show that list.
            choose.Click += (_, _) =>
            {
                all.IsChecked = false;
                setting.SelectedMixerInputs ??= inputs().Select((input, index)
                    => input.UiSlot.GetValueOrDefault(index)).ToList();
                choices.IsEnabled = true;
                Commit(board);
                BuildDetails(false);
            };
            inputSelection.Children.Add(all);
            inputSelection.Children.Add(choose);
            // Each checkbox stands for one slot number. With no slot list, every box starts
            // checked because all inputs are in use.
            foreach (var item in inputs().Select((input, index)
                => (Input: input, Slot: input.UiSlot ?? index)))
            {
                var check = new System.Windows.Controls.CheckBox
                {
                    Foreground = Ink,
                    Content = (item.Slot + 1).ToString("00") + "  " + item.Input.SpeakerName,
                    IsChecked = setting.SelectedMixerInputs?.Contains(item.Slot) ?? true,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                check.Click += (_, _) =>
                {
                    // Ignored while all inputs are in use, when the boxes are disabled anyway. The
                    // Contains test keeps each slot in the list at most once.
                    if (setting.SelectedMixerInputs is null) return;
                    if (check.IsChecked == true
                        && !setting.SelectedMixerInputs.Contains(item.Slot))
                        setting.SelectedMixerInputs.Add(item.Slot);
                    else if (check.IsChecked != true)
                        setting.SelectedMixerInputs.Remove(item.Slot);
                    Commit(board);
                };
                choices.Children.Add(check);
            }
            inputSelection.Children.Add(choices);
            form.Children.Add(inputSelection);
            // The item order must match the numeric values of MixerDisplayMode, because the index
            // is cast to and from the enum. A board without its own layout shows the global mode.
            var layout = new AppComboBox
            {
                Name = "MixerBoardLayout",
                ToolTip = ToolTipTextExtension.GetText("MultiWindowLayout"),
                ItemsSource = new[] { MultiWindowText.Integrated, MultiWindowText.Split },
                SelectedIndex = (int)(setting.MixerLayout
                    ?? AppContext.Settings.RecordingSetting.Mixer.DisplayMode),
                MinHeight = 32
            };
            layout.SelectionChanged += (_, _) =>
            {
                // A cleared selection (-1) is not written back.
                if (layout.SelectedIndex < 0) return;
                setting.MixerLayout = (ZalreLia.Audio.Mixer.MixerDisplayMode)layout.SelectedIndex;
                // Index 0 is the integrated layout, the only mixer layout that shows the
                // speaker-name option, matching the rule used when the panel was created.
                speakerOptions.Visibility = layout.SelectedIndex == 0
                    ? Visibility.Visible : Visibility.Collapsed;
                Commit(board);
            };
            Field(form, MultiWindowText.Layout, layout);
        }
        // The toggle row goes into speakerOptions rather than the form, so it hides and shows with
        // that panel. Name and tooltip are set on the switch itself.
        FrameworkElement onlyName = Toggle(speakerOptions,
            MultiWindowText.SpeakerNameOnChangeOnly, setting.SpeakerNameOnChangeOnly,
            value =>
            {
                setting.SpeakerNameOnChangeOnly = value;
                Commit(board);
            });
        onlyName.Name = "SpeakerNameOnChangeOnly";
        onlyName.ToolTip = MultiWindowText.SpeakerNameOnChangeHint;

        if (board.Index != 0)
        {
            // Choice values: null inherits, -1 keeps the original text, and any other value is a
            // LangEnumes value.
            var languages = new List<LanguageChoice>
            {
                new(null, MultiWindowText.Inherit),
                new(-1, MultiWindowText.Original)
            };
            languages.AddRange(Enum.GetValues<LangEnumes>().Select(value => new LanguageChoice((int)value,
                value.GetLangName())));
            // Maps the stored pair back to a choice value. IsTranslationEnable null gives null,
            // false gives -1, and true gives TranslationLang, read as 0 when missing. A value with
            // no matching choice falls back to the inherit entry.
            int? selectedLanguage = !setting.IsTranslationEnable.HasValue ? null
                : setting.IsTranslationEnable.Value ? setting.TranslationLang.GetValueOrDefault() : -1;
            var language = new AppComboBox
            {
                ToolTip = ToolTipTextExtension.GetText("MultiWindowLanguage"),
                ItemsSource = languages,
                SelectedItem = languages.FirstOrDefault(value => value.Value == selectedLanguage) ?? languages[0],
                Name = "MultiWindowLanguage",
                MinHeight = 32
            };
            language.SelectionChanged += (_, _) =>
            {
                if (language.SelectedItem is not LanguageChoice choice) return;
                // Writes the pair back. Inherit stores null and null, -1 stores false and null,
                // and language 5 stores true and 5.
                setting.IsTranslationEnable = choice.Value is null ? null : choice.Value >= 0;
                setting.TranslationLang = choice.Value is >= 0 ? choice.Value : null;
                Commit(board);
            };
            InlineField(form, MultiWindowText.Language, language);
        }
        form.Children.Add(speakerOptions);
        // The switch shows the inverse of IsOnlyTranslate, taking the global value when the board
        // has none. Any click stores the board's own value, which from then on overrides the
        // global setting.
        Toggle(form, MultiWindowText.ShowOriginal, !(setting.IsOnlyTranslate
            ?? AppContext.Settings.RecordingSetting.IsOnlyTranslate), value =>
        {
            setting.IsOnlyTranslate = !value;
            Commit(board);
        });
        // Flag visibility falls back to the panel's AllowEmoji setting until the board stores its
        // own value.
        Toggle(form, MultiWindowText.Flags, setting.IsLanguageFlagVisible
            ?? AppContext.Settings.StreammingPanelProperties.AllowEmoji, value =>
            {
                setting.IsLanguageFlagVisible = value;
                Commit(board);
            });

        if (board.Index != 0)
        {
            var textFields = new StackPanel();
            // The board counts as using the common text style only when all four font overrides
            // are null; a single override unlocks the fields.
            var useCommonStyle = setting.FontSize is null && setting.Font is null
                && setting.TranslateFontSize is null && setting.TranslateFont is null;
            var useCommon = new System.Windows.Controls.CheckBox
            {
                Name = "UseCommonWindowTextSettings",
                ToolTip = ToolTipTextExtension.GetText("MultiWindowCommonFonts"),
                Foreground = Ink,
                Content = new TextBlock { Text = MultiWindowText.UseCommon, TextWrapping = TextWrapping.Wrap },
                IsChecked = useCommonStyle,
                Margin = new Thickness(0, 8, 0, 8)
            };
            var fontFields = new StackPanel
            {
                Name = "WindowTextFontFields",
                IsEnabled = !useCommonStyle
            };
            textFields.Children.Add(useCommon);
            textFields.Children.Add(fontFields);
            // Each row starts from the board's override or the global panel value. It returns a
            // setter used below to move its controls without triggering a save.
            var updateOriginalFont = FontRow(fontFields, MultiWindowText.OriginalText,
                setting.FontSize ?? AppContext.Settings.StreammingPanelProperties.FontSize,
                setting.Font ?? AppContext.Settings.StreammingPanelProperties.Font,
            (size, font) =>
            {
                setting.FontSize = size;
                setting.Font = font;
                Commit(board);
            });
            var updateTranslatedFont = FontRow(fontFields, MultiWindowText.Translation,
                setting.TranslateFontSize
                    ?? AppContext.Settings.StreammingPanelProperties.TranslateFontSize,
                setting.TranslateFont ?? AppContext.Settings.StreammingPanelProperties.TranslateFont,
            (size, font) =>
            {
                setting.TranslateFontSize = size;
                setting.TranslateFont = font;
                Commit(board);
            });
            // Checking the box clears all four overrides. Unchecking copies the effective values
            // of the board's panel, or the global panel values when it has none, so the window
            // keeps its look until a field is edited. The rows are then moved through their
            // setters, which suppress their own saves, and a single Commit saves everything.
            useCommon.Click += (_, _) =>
            {
                if (disposed || !current()) return;
                var keepCommon = useCommon.IsChecked == true;
                if (keepCommon)
                {
                    setting.FontSize = null;
                    setting.Font = null;
                    setting.TranslateFontSize = null;
                    setting.TranslateFont = null;
                }
                else
                {
                    var main = board.Panel?.GetEffectivePanelProperties();
                    main ??= AppContext.Settings.StreammingPanelProperties;
                    setting.FontSize = main.FontSize;
                    setting.Font = main.Font;
                    setting.TranslateFontSize = main.TranslateFontSize;
                    setting.TranslateFont = main.TranslateFont;
                }
                fontFields.IsEnabled = !keepCommon;
                updateOriginalFont(
                    setting.FontSize ?? AppContext.Settings.StreammingPanelProperties.FontSize,
                    setting.Font ?? AppContext.Settings.StreammingPanelProperties.Font);
                updateTranslatedFont(
                    setting.TranslateFontSize
                        ?? AppContext.Settings.StreammingPanelProperties.TranslateFontSize,
                    setting.TranslateFont
                        ?? AppContext.Settings.StreammingPanelProperties.TranslateFont);
                Commit(board);
            };

            // Three columns: original colour, a 21-pixel divider column, and translation colour.
            var colors = new Grid { Name = "MultiWindowColorRow", Margin = new Thickness(0, 14, 0, 0) };
            colors.ColumnDefinitions.Add(new ColumnDefinition());
            colors.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(21) });
            colors.ColumnDefinitions.Add(new ColumnDefinition());
            // Each picker shows the board's colour or the inherited global one; picking stores the
            // board's own value.
            var originalColor = ColorField($"{MultiWindowText.OriginalText} · {AppResources.TextColor}",
                "MultiWindowTextColor", setting.TextColor,
                AppContext.Settings.StreammingPanelProperties.TextColor,
                value =>
                {
                    setting.TextColor = value;
                    Commit(board);
                });
            var translatedColor = ColorField(
                $"{MultiWindowText.Translation} · {AppResources.TextColor}",
                "MultiWindowTranslationColor", setting.TranslateTextColor,
                AppContext.Settings.StreammingPanelProperties.TranslateTextColor,
                value =>
                {
                    setting.TranslateTextColor = value;
                    Commit(board);
                });
            colors.Children.Add(originalColor);
            Grid.SetColumn(translatedColor, 2);
            colors.Children.Add(translatedColor);
            var colorDivider = new Border
            {
                Width = 1,
                Background = Brushes.LightGray,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetColumn(colorDivider, 1);
            colors.Children.Add(colorDivider);
            textFields.Children.Add(colors);
            // The three auto rows are used only by the narrow layout below.
            for (var i = 0; i < 3; i++)
                colors.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Below 360 pixels the pickers stack: original in row 0, a horizontal divider in row 1
            // and translation in row 2, each spanning all three columns. When wider, they sit side
            // by side with a vertical divider in the middle column.
            colors.SizeChanged += (_, _) =>
            {
                var narrow = colors.ActualWidth < 360;
                Grid.SetColumnSpan(originalColor, narrow ? 3 : 1);
                Grid.SetRow(translatedColor, narrow ? 2 : 0);
                Grid.SetColumn(translatedColor, narrow ? 0 : 2);
                Grid.SetColumnSpan(translatedColor, narrow ? 3 : 1);
                Grid.SetRow(colorDivider, narrow ? 1 : 0);
                Grid.SetColumn(colorDivider, !narrow ? 1 : 0);
                Grid.SetColumnSpan(colorDivider, narrow ? 3 : 1);
                colorDivider.Width = narrow ? double.NaN : 1;
                colorDivider.Height = narrow ? 1 : double.NaN;
                colorDivider.Margin = narrow
                    ? new Thickness(0, 10, 0, 10)
                    : new Thickness(0, 2, 0, 2);
            };
            form.Children.Add(new Border
            {
                Height = 1,
                Background = Brushes.LightGray,
                Margin = new Thickness(0, 16, 0, 8)
            });
            // Starts closed unless keepTextSettingsOpen is set, so a rebuild collapses it by
            // default.
            form.Children.Add(new Expander
            {
                Foreground = Ink,
                Header = MultiWindowText.TextSettings,
                Content = textFields,
                IsExpanded = keepTextSettingsOpen,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        building = false;
    }

    /// <summary>
    /// Saves one board and reports success. It returns false without saving while the form is being
    /// built, after Dispose, or when current() is false. It also returns false when save throws,
    /// because Execute then shows the message and saved stays false. On success every card's name
    /// and summary are rewritten in place instead of rebuilding the page.
    /// </summary>
    private bool Commit(MultiWindowBoard board)
    {
        if (building || disposed || !current()) return false;
        var saved = false;
        Execute(() =>
        {
            save(board);
            saved = true;
        });
        if (!saved) return false;
        foreach (var card in cardViews)
        {
            card.Name.Text = card.Board.Name;
            card.Name.ToolTip = card.Board.Name;
            card.Type.Text = Summary(card.Board);
        }
        UpdateStatuses();
        return true;
    }

    /// <summary>
    /// Runs a UI action unless the view is disposed or inactive. Any exception is caught and shown
    /// as a light snackbar on the window that hosts this view, so it never propagates out of the
    /// event handler.
    /// </summary>
    private void Execute(Action action)
    {
        if (disposed || !current()) return;
        try { action(); }
        catch (Exception exception)
        {
            AppSnackbarService.Show(exception.Message, Window.GetWindow(this),
                ControlAppearance.Light);
        }
    }

    /// <summary>
    /// The TextButton style is applied only when the resource can be found, and the click runs
    /// through Execute.
    /// </summary>
    private Button Action(string text, Action action, string tooltip)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = tooltip,
            Padding = new Thickness(10, 6, 10, 6),
            MinHeight = 32,
            Margin = new Thickness(0, 0, 6, 4)
        };
        if (TryFindResource("TextButton") is Style style) button.Style = style;
        button.Click += (_, _) => Execute(action);
        return button;
    }

    /// <summary>
    /// Builds a card icon button, with remove choosing the delete style. The style is required:
    /// FindResource throws if the merged dictionary lacks it.
    /// </summary>
    private Button CardIconAction(Action action, string tooltip, bool remove)
    {
        var button = new Button { ToolTip = tooltip };
        button.Style = (Style)FindResource(remove
            ? "MultiWindowCardRemoveButton" : "MultiWindowCardIconButton");
        button.Click += (_, args) =>
        {
            // Marks the Click as handled so it stops bubbling up through the card.
            args.Handled = true;
            Execute(action);
        };
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    private static SymbolIcon CardSymbol(SymbolRegular symbol, int size)
    {
        var icon = new SymbolIcon
        {
            Symbol = symbol,
            FontSize = size,
            Width = size,
            Height = size
        };
        // The icon follows the Foreground of the nearest Button ancestor, so its colour tracks the
        // button's style instead of being fixed here.
        icon.SetBinding(Control.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });
        return icon;
    }

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        Foreground = Ink,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 12)
    };

    /// <summary>
    /// Shared white rounded frame; list cards override its padding and corner radius after calling
    /// it.
    /// </summary>
    private static Border Card(UIElement content) => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(14),
        BorderBrush = Brushes.LightGray,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(18),
        Child = content
    };

    /// <summary>
    /// Stacked layout: label above the input, which is stretched to the form width.
    /// </summary>
    private static void Field(StackPanel form, string label, FrameworkElement input)
    {
        form.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 10, 0, 5)
        });
        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        form.Children.Add(input);
    }

    /// <summary>
    /// Side-by-side layout: label in one third, input in the remaining two thirds.
    /// </summary>
    private static void InlineField(StackPanel form, string label, FrameworkElement input)
    {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        form.Children.Add(row);
    }

    /// <summary>
    /// Adds a labelled switch to the given panel and returns it. apply runs only on Click, so
    /// setting IsChecked from code never saves.
    /// </summary>
    private static ToggleSwitch Toggle(Panel form, string label, bool value, Action<bool> apply)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 3) };
        var toggle = new ToggleSwitch { IsChecked = value, ToolTip = label };
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        toggle.Click += (_, _) => apply(toggle.IsChecked == true);
        form.Children.Add(row);
        return toggle;
    }

    /// <summary>
    /// Adds a size and font row and returns a setter that moves both combos without calling apply.
    /// The syncing flag is shared by the two combos and that setter.
    /// </summary>
    private Action<int, string> FontRow(Panel form, string label, int size, string font,
        Action<int, string> apply)
    {
        bool syncing = false;
        // Sizes 1 to 256. A size outside that range leaves the combo with no selection, and
        // nothing is applied until a size is picked.
        var number = new AppComboBox
        {
            ItemsSource = Enumerable.Range(1, 256).ToArray(),
            SelectedItem = size,
            IsTextSearchEnabled = true,
            MaxDropDownHeight = 240,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(6, 0, 0, 0),
            ToolTip = AppResources.FontSize,
            MinWidth = 0,
            MinHeight = 30
        };
        AutomationProperties.SetName(number, label + " · " + AppResources.FontSize);
        // A blank font name is shown as the system message font.
        var selectedFont = string.IsNullOrWhiteSpace(font) ? SystemFonts.MessageFontFamily.Source : font;
        if (availableFonts == null)
        {
            availableFonts = Fonts.SystemFontFamilies
                .Select(value => value.Source)
                .Distinct()
                .OrderBy(value => value)
                .ToArray();
        }
        // A font not among the installed families is added to a sorted copy for this combo only,
        // so the stored name can still be selected; the shared cache stays unchanged.
        var family = new AppComboBox
        {
            ItemsSource = availableFonts.Contains(selectedFont) ? availableFonts
                : availableFonts.Append(selectedFont).OrderBy(value => value).ToArray(),
            SelectedItem = selectedFont,
            ItemsPanel = (ItemsPanelTemplate)FindResource("MultiWindowFontItemsPanel"),
            ItemTemplate = (DataTemplate)FindResource("MultiWindowFontPreview"),
            Padding = new Thickness(8, 0, 0, 0),
            ToolTip = AppResources.SelectFont,
            MinWidth = 0,
            MinHeight = 30
        };
        AutomationProperties.SetName(family, label + " · " + AppResources.SelectFont);
        // Recycling virtualization keeps the font preview list from creating a container for every
        // installed font.
        VirtualizingPanel.SetIsVirtualizing(family, true);
        VirtualizingPanel.SetVirtualizationMode(family, VirtualizationMode.Recycling);
        // Saves the pair only when a size is selected, falling back to the row's current font name
        // when no font item is selected.
        var submit = () =>
        {
            if (!syncing && number.SelectedItem is int number_value)
                apply(number_value, family.SelectedItem as string ?? selectedFont);
        };
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(number, 1);
        row.Children.Add(number);
        Grid.SetColumn(family, 2);
        row.Children.Add(family);
        number.SelectionChanged += (_, _) => submit();
        family.SelectionChanged += (_, _) => submit();
        form.Children.Add(row);
        // Sets both combos under syncing so their SelectionChanged handlers skip apply, and the
        // finally block resets the flag even if an assignment throws. A font missing from the list
        // is appended and the list re-sorted first, since only listed items can be selected.
        return (updatedSize, updatedFont) =>
        {
            syncing = true;
            try
            {
                number.SelectedItem = updatedSize;
                selectedFont = string.IsNullOrWhiteSpace(updatedFont)
                    ? SystemFonts.MessageFontFamily.Source : updatedFont;
                if (!family.Items.Contains(selectedFont))
                    family.ItemsSource = family.Items.Cast<string>().Append(selectedFont)
                        .OrderBy(value => value).ToArray();
                family.SelectedItem = selectedFont;
            }
            finally
            {
                syncing = false;
            }
        };
    }

    /// <summary>
    /// Parses the board's colour, or the inherited one when the board has none, and shows white
    /// when neither parses. The change handler is attached after SelectedColor is set, so the
    /// initial value is not saved. A cleared picker stores null.
    /// </summary>
    private FrameworkElement ColorField(string label, string name, string? value,
        string? inherited, Action<string?> apply)
    {
        var field = new StackPanel();
        field.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Ink,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        var picker = new AppColorPicker
        {
            Name = name,
            Foreground = Ink,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedColor = (PanelStream.ParseMultiWindowColor(value ?? inherited)?.Color)
                ?? Colors.White,
            ToolTip = label
        };
        AutomationProperties.SetName(picker, label);
        picker.SelectedColorChanged += (_, _) => apply(picker.SelectedColor?.ToString());
        field.Children.Add(picker);
        return field;
    }

    /// <summary>
    /// Runs on every timer tick and after each commit. The main board always reads as the main
    /// entry. Other boards show a dot with visible or hidden, and their button's tooltip and
    /// automation name give the action the next click performs.
    /// </summary>
    private void UpdateStatuses()
    {
        if (disposed || !current()) return;
        renameHeader?.RefreshStatus();
        foreach (var card in cardViews)
        {
            if (card.Board.Index == 0)
            {
                card.Status.Text = MultiWindowText.Main;
                card.Status.Foreground = Brushes.Teal;
                card.Indicator.Background = Brushes.Transparent;
                continue;
            }
            var visible = card.Board.Visible;
            card.Status.Text = "● " + (visible
                ? MultiWindowText.Visible : MultiWindowText.Hidden);
            card.Status.Foreground = visible ? Brushes.Teal : Brushes.DimGray;
            card.Indicator.Background = Brushes.Transparent;
            if (card.Visibility is not null)
            {
                var actionText = visible ? MultiWindowText.Hide : MultiWindowText.Show;
                // Tag records the state the current icon was made for, so a new icon is built only
                // when visibility changes. It starts null, so the first call always builds one.
                if (!Equals(card.Visibility.Tag, visible))
                {
                    card.Visibility.Content = CardSymbol(visible
                        ? SymbolRegular.Eye24 : SymbolRegular.EyeOff24, 20);
                    card.Visibility.Tag = visible;
                }
                card.Visibility.ToolTip = actionText;
                AutomationProperties.SetName(card.Visibility, actionText);
            }
        }
    }

    /// <summary>
    /// A second call returns at once. Afterwards Refresh, Commit, Execute and UpdateStatuses all
    /// return without doing anything, because each checks disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        cards.Children.Clear();
        details.Children.Clear();
        cardViews.Clear();
    }

    /// <summary>
    /// ToString returns Name so the language combo shows the localized name without an item
    /// template. Value uses the null / -1 / language encoding built in BuildDetails.
    /// </summary>
    private sealed record LanguageChoice(int? Value, string Name)
    {
        public override string ToString() => Name;
    }
}
