/*
 * Modal editor for a list of up to ten named prompts, one of which is marked as the prompt to use.
 * ShowSetting loads the rows from a PromptSetting whose SelectedIndex is 1-based, shows the
 * dialog, and on OK builds a new PromptSetting from the rows. Otherwise it returns the input
 * unchanged. Each ListBoxItem holds its name in Content and a NamedPrompt in DataContext. Body
 * edits write into that NamedPrompt directly, and renames made through the title update both the
 * prompt and the row. The active row carries the Tag "Active", which the list style shows in bold.
 * UpdateControls keeps the buttons consistent with the row count, the selection and whether the
 * active row has text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.Controls
{
    /// <summary>
    /// プロンプト一覧を編集し、使用する1件を選ぶ。
    /// </summary>
    public partial class CEditPrompt : CPopupWindowBase
    {
        /// <summary>
        /// Set only by the OK handler. ShowSetting uses it to decide between the edited result and
        /// the input.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        // 使用するプロンプトの行。
        private ListBoxItem active;

        // タイトル欄に表示している行。
        private ListBoxItem displayedRow;

        private readonly InlineRenameTitle renameTitle;

        /// <summary>
        /// 一覧で選択中の行。
        /// </summary>
        private ListBoxItem Selected
            => PromptList.SelectedItem as ListBoxItem;

        public CEditPrompt(Window window, bool isTopmost) : base(window as CWindowBase, window, isTopmost)
        {
            InitializeComponent();

            // The getter shows the displayed row's name, or an empty string when no row is
            // displayed. The setter writes the new name to both the NamedPrompt and the row's
            // Content, so the list and the returned setting agree. The setter expects displayedRow
            // to be set.
            renameTitle = new InlineRenameTitle("Prompt", "プロンプト名",
                () => displayedRow?.Content as string ?? "",
                value =>
                {
                    ((NamedPrompt)displayedRow.DataContext).Name = value;
                    displayedRow.Content = value;
                })
            {
                FontSize = 17,
            };
            TitleSlot.Children.Add(renameTitle);

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = window;
        }

        /// <summary>
        /// 保存されている設定を表示し、OKなら編集後の設定を返す。
        /// </summary>
        public PromptSetting ShowSetting(PromptSetting setting)
        {
            // A null setting is treated as empty. Items beyond the tenth are dropped.
            setting ??= new PromptSetting();
            foreach (var item in setting.Items.Take(10))
            {
                AddRow(item.Name, item.Text);
            }
            // There is always at least one row.
            if (PromptList.Items.Count == 0) AddRow("Prompt 1", "");
            // Converts the stored 1-based index and clamps it to the rows. Example: 3 with five
            // rows selects index 2, 0 selects index 0, and 12 selects index 4.
            PromptList.SelectedIndex = Math.Clamp(setting.SelectedIndex - 1,
                0, PromptList.Items.Count - 1);
            // The selected row becomes active even if its body is empty. OK stays disabled until
            // that row has text.
            SetActive(Selected);

            ShowDialog();
            // OKを押さなかったので設定は変えずに返す。
            if (!IsConfirmed) return setting;

            // AddRow created fresh NamedPrompt objects, so cancelling never touches the input's
            // items.
            return new PromptSetting
            {
                SelectedIndex = PromptList.Items.IndexOf(active) + 1,
                Items = PromptList.Items.Cast<ListBoxItem>()
                    .Select(row => (NamedPrompt)row.DataContext).ToList(),
            };
        }

        private ListBoxItem AddRow(string name, string text)
        {
            var row = new ListBoxItem
            {
                Content = name,
                DataContext = new NamedPrompt { Name = name, Text = text },
            };
            PromptList.Items.Add(row);
            return row;
        }

        private void PromptSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs while displayedRow still points at the previous row, so a rename finished here
            // is applied to that row.
            renameTitle.FinishEdit(true, false);
            displayedRow = Selected;
            renameTitle.RefreshTitle();

            var prompt = Selected?.DataContext as NamedPrompt;
            // The selection can be empty, for example during a removal. The body and controls are
            // then left as they are.
            if (prompt == null) return;
            PromptBody.Text = prompt.Text;
            PromptBody.ScrollToHome();
            UpdateControls();
        }

        private void UpdateControls()
        {
            // Example: three rows show "3 / 10".
            CountLabel.Text = $"{PromptList.Items.Count} / {10}";
            AddButton.IsEnabled = PromptList.Items.Count < 10;
            // At least one row must always remain.
            RemoveButton.IsEnabled = PromptList.Items.Count > 1 && Selected != null;
            UsePrompt.IsChecked = Selected != null && Selected == active;
            UsePrompt.IsEnabled = HasText(Selected);
            OkBtn.IsEnabled = HasText(active);
        }

        /// <summary>
        /// A body made only of whitespace counts as having no text.
        /// </summary>
        private static bool HasText(ListBoxItem row)
            => row?.DataContext is NamedPrompt { Text.Length: > 0 } prompt
               && !string.IsNullOrWhiteSpace(prompt.Text);

        private void SetActive(ListBoxItem row)
        {
            // Moves the bold marker from the old active row to the new one. A null row leaves no
            // row active.
            if (active != null) active.Tag = null;
            active = row;
            if (active != null) active.Tag = "Active";
            UpdateControls();
        }

        private void UsePrompt_Click(object sender, RoutedEventArgs e)
        {
            if (UsePrompt.IsChecked == true)
            {
                SetActive(Selected);
                return;
            }

            // 選ばれている1件は外せないので、他の本文入りの行へ渡す。他に無ければそのまま。
            SetActive(PromptList.Items.Cast<ListBoxItem>()
                .FirstOrDefault(row => !ReferenceEquals(row, Selected) && HasText(row)) ?? active);
        }

        private void PromptTextChanged(object sender, TextChangedEventArgs e)
        {
            if (Selected?.DataContext is not NamedPrompt prompt) return;
            prompt.Text = PromptBody.Text;
            UpdateControls();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (PromptList.Items.Count >= 10) return;

            var names = PromptList.Items.Cast<ListBoxItem>()
                .Select(row => (string)row.Content)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            int number = 1;
            while (names.Contains($"Prompt {number}")) number++;

            // 新しい行を表示して選ぶと、行の変化に連れて本文も置き換わる。
            var row = AddRow($"Prompt {number}", "");
            // Selecting the row raises PromptSelectionChanged, which clears the body and points
            // the title at the new row before BeginEdit starts the rename.
            PromptList.SelectedItem = row;
            PromptList.ScrollIntoView(row);
            renameTitle.BeginEdit();
        }

        /// <summary>
        /// 選んだ 1 件だけを消す。使用中の行を消したら、残りの行が本文入りならそれを、
        /// そうでなければ本文入りの先頭を使う。どれも空なら選択中の行を使う。
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (PromptList.Items.Count < 2 || Selected == null) return;

            int index = PromptList.SelectedIndex;
            // Captured before removal, because Selected moves to another row afterwards.
            bool wasActive = Selected == active;
            PromptList.Items.RemoveAt(index);
            // Keeps the same position, or the new last row. Example: removing index 3 of four rows
            // selects index 2.
            PromptList.SelectedIndex = Math.Min(index, PromptList.Items.Count - 1);

            if (wasActive)
            {
                SetActive(HasText(Selected)
                    ? Selected
                    : PromptList.Items.Cast<ListBoxItem>().FirstOrDefault(HasText) ?? Selected);
            }
        }

        private void ClickCancelHandle(object sender, RoutedEventArgs e) => Close();

        private void ClickOkHandle(object sender, RoutedEventArgs e)
        {
            // 使用する行に本文が無ければ閉じない。
            if (!HasText(active)) return;
            // Finishes any pending rename so the new name is part of the returned setting.
            renameTitle.FinishEdit(true, false);
            IsConfirmed = true;
            Close();
        }
    }
}
