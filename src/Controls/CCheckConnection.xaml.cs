/*
 * A content dialog showing the checking state of three connections and an optional automatic-save
 * status, with a Save button that stays disabled until SetSaveEnabled turns it on. ResetUI
 * restores the checking texts on construction and on every ShowSettingAsync, and pressing Save
 * raises SaveRequested instead of closing, so closing is left to CloseDialog or the close button.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using ZalreLia.Properties;
using ZalreLia.UI.Shared;
using Color = System.Windows.Media.Color;

namespace ZalreLia.Controls
{
    public partial class CCheckConnection : ContentDialog
    {
        public event Action? SaveRequested;

        public CCheckConnection(ContentDialogHost dialogHost)
        {
            DialogHostEx = dialogHost;
            InitializeComponent();
            ResetUI();
        }

        public async Task ShowSettingAsync()
        {
            ResetUI();
            await this.ShowAsync();
        }

        protected override void OnButtonClick(ContentDialogButton button)
        {
            // Primary clicks skip the base handler, so the dialog stays open; SaveRequested fires
            // only while the button is enabled.
            if (button == ContentDialogButton.Primary)
            {
                if (IsPrimaryButtonEnabled)
                {
                    SaveRequested?.Invoke();
                }
                return;
            }

            base.OnButtonClick(button);
        }

        public void CloseDialog()
        {
            Hide(ContentDialogResult.None);
        }

        public void ResetUI()
        {
            WebAPIText.Text = ZalreLia.Properties.Resources.WebApiChecking;
            WebSocketText.Text = ZalreLia.Properties.Resources.WebsocketChecking;
            RENLANORText.Text = ZalreLia.Properties.Resources.RenlaNorChecking;
            IsPrimaryButtonEnabled = false;
            AutomaticSaveStatus.Text = string.Empty;
            AutomaticSaveStatus.ToolTip = null;
            AutomaticSaveStatus.Visibility = System.Windows.Visibility.Collapsed;
        }

        internal void SetAutomaticSaveStatus(string text, string? savedPath)
        {
            AutomaticSaveStatus.Text = text;
            // savedPath becomes the tooltip, so a null path leaves none.
            AutomaticSaveStatus.ToolTip = savedPath;
            AutomaticSaveStatus.Visibility = System.Windows.Visibility.Visible;
        }

        public void SetSaveEnabled(bool enabled)
        {
            IsPrimaryButtonEnabled = enabled;
        }
    }
}
