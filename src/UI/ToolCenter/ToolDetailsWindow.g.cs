#pragma warning disable CS1591
#pragma warning disable CS0618
#pragma warning disable CS1573
#pragma warning disable CS8669
#pragma warning disable CA1085
namespace ZalreLia.UI.ToolCenter {
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using ZalreLia.Controls;
    using ZalreLia.UI.MultiWindow;
    using ZalreLia.UI.Shared;
    
    
    /// <summary>
    /// ToolDetailsWindow
    /// </summary>
    public class ToolDetailsWindow : ZalreLia.Controls.CPopupWindowBase, System.Windows.Markup.IComponentConnector {
        
        private readonly ToolCard tool;
        
        private readonly ToolShortcuts shortcuts;
        
        private readonly System.Action<string> open;
        
        
        #line 31 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border PopupWindowBorder;
        
        #line default
        #line hidden
        
        
        #line 35 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button HeaderCloseButton;
        
        #line default
        #line hidden
        
        
        #line 51 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ContentControl SlideImage;
        
        #line default
        #line hidden
        
        
        #line 55 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button PreviousImageButton;
        
        #line default
        #line hidden
        
        
        #line 71 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button NextImageButton;
        
        #line default
        #line hidden
        
        
        #line 78 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock SlideCaption;
        
        #line default
        #line hidden
        
        
        #line 83 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ListBox Thumbnails;
        
        #line default
        #line hidden
        
        
        #line 107 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBlock RestartHint;
        
        #line default
        #line hidden
        
        
        #line 120 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button ActionButton;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        public ToolDetailsWindow(ToolCard tool, ToolShortcuts shortcuts, System.Action<string> open, System.Action manage) : 
                base(false) {
            this.tool = tool;
            this.shortcuts = shortcuts;
            this.open = open;
            this.InitializeComponent();
            this.MaxHeight = System.Windows.SystemParameters.WorkArea.Height;
            this.MaxWidth = System.Windows.SystemParameters.WorkArea.Width;
            this.DataContext = tool;
            this.RestartHint.Visibility = tool.IsMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var slides = new List<Slide>();
            void Add(string title, string resource) {
                slides.Add(new Slide(title, (System.Windows.DataTemplate)this.FindResource(resource)));
            }
            if (tool.Id == "reception") {
                Add(ToolCenterText.ConversationSlide, "ReceptionConversationPreview");
                Add(ToolCenterText.TranslationSlide, "ReceptionLanguagesPreview");
            }
            else if (tool.Id == "service-response") {
                Add(ZalreLia.UI.ToolCenter.ServiceResponseText.Live, "ServiceLivePreview");
                Add(ZalreLia.UI.ToolCenter.ServiceResponseText.ManualTitle, "ServiceManualPreview");
            }
            else if (tool.Id == "speech-separation") {
                Add(SpeechSeparationText.Languages, "SpeechSeparationPresetPreview");
                Add(SpeechSeparationText.FineTune, "SpeechSeparationFineTunePreview");
            }
            else if (tool.Id == "editor") {
                Add(ToolCenterText.ConfirmSlide, "EditorConfirmPreview");
                Add(ToolCenterText.ScriptSlide, "EditorScriptPreview");
            }
            else if (tool.Id == "graphic-recording") {
                Add(ToolCenterText.GraphicCreateSlide, "GraphicCreatePreview");
                Add(ToolCenterText.GraphicSaveSlide, "GraphicSavePreview");
            }
            else if (tool.Id == "multi-window") {
                Add(MultiWindowText.StandardMode, "MultiWindowStandardPreview");
                Add(MultiWindowText.MixerMode, "MultiWindowMixerPreview");
            }
            else if (tool.Id == "mixer") {
                Add(ToolCenterText.MicrophoneSlide, "MixerPreview");
            }
            else {
                slides.Add(new Slide(tool.Description, tool.Artwork));
            }
            this.Thumbnails.ItemsSource = slides;
            this.Thumbnails.SelectedIndex = 0;
            this.PreviousImageButton.Visibility = this.NextImageButton.Visibility = slides.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            shortcuts.Changed += this.Shortcuts_Changed;
            Closed += (_, _) => shortcuts.Changed -= this.Shortcuts_Changed;
        }
        
        private void Shortcuts_Changed(object sender, System.EventArgs e) {
            this.tool.Refresh(null);
        }
        
        private void Thumbnails_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (this.Thumbnails.SelectedItem is not Slide slide) {
                return;
            }
            this.SlideImage.Content = slide;
            this.SlideImage.ContentTemplate = slide.Artwork;
            this.SlideCaption.Text = $"{slide.Title}  {this.Thumbnails.SelectedIndex + 1} / {this.Thumbnails.Items.Count}";
        }
        
        private void Advance(int step) {
            this.Thumbnails.SelectedIndex = (this.Thumbnails.SelectedIndex + step + this.Thumbnails.Items.Count) % this.Thumbnails.Items.Count;
        }
        
        private void Previous_Click(object sender, System.Windows.RoutedEventArgs e) {
            Advance(-1);
        }
        
        private void Next_Click(object sender, System.Windows.RoutedEventArgs e) {
            Advance(1);
        }
        
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right) {
                Advance(e.Key == System.Windows.Input.Key.Left ? -1 : 1);
                e.Handled = true;
            }
        }
        
        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        private void Action_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (!this.tool.CanOpen) {
                return;
            }
            this.Close();
            open(this.tool.Id);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/FenveRix;component/ui/toolcenter/tooldetailswindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.PopupWindowBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 2:
            
            #line 33 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.DialogHeaderMouseLeftButtonDown);
            
            #line default
            #line hidden
            return;
            case 3:
            this.HeaderCloseButton = ((System.Windows.Controls.Button)(target));
            
            #line 39 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            this.HeaderCloseButton.Click += new System.Windows.RoutedEventHandler(this.Close_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            this.SlideImage = ((System.Windows.Controls.ContentControl)(target));
            return;
            case 5:
            this.PreviousImageButton = ((System.Windows.Controls.Button)(target));
            
            #line 64 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            this.PreviousImageButton.Click += new System.Windows.RoutedEventHandler(this.Previous_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.NextImageButton = ((System.Windows.Controls.Button)(target));
            
            #line 76 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            this.NextImageButton.Click += new System.Windows.RoutedEventHandler(this.Next_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.SlideCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 8:
            this.Thumbnails = ((System.Windows.Controls.ListBox)(target));
            
            #line 85 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            this.Thumbnails.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Thumbnails_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 9:
            this.RestartHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 10:
            
            #line 119 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);
            
            #line default
            #line hidden
            return;
            case 11:
            this.ActionButton = ((System.Windows.Controls.Button)(target));
            
            #line 120 "..\..\..\..\..\ToolCenter\ToolDetailsWindow.xaml"
            this.ActionButton.Click += new System.Windows.RoutedEventHandler(this.Action_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
        
        private sealed record Slide(string Title, System.Windows.DataTemplate Artwork);
    }
}
