/*
 * Edits the live separation time of the app's current RecordingSetting through a
 * SpeechSeparationSlider, with a summary line above it and a note line below. On load it takes the
 * current setting, observes the listed properties and calls Refresh; on unload it stops observing
 * and drops the setting. Refresh picks either the setting's own language slot or the common value
 * and loads it into the slider. Commit writes a committed slider value back to that same slot and
 * saves it through SpeechSeparationSettingsService. When the save fails, Commit reloads the
 * display and shows a snackbar.
 */
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Controls;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Speech.Streaming;
using ZalreLia.Services.Settings;
using ZalreLia.Extensions;
using ZalreLia.Services;
using Obnoza;
using WpfControl = Wpf.Ui.Controls;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Edits one language's live separation through the shared slider control.
/// </summary>
public sealed class SpeechSeparationSettingsControl : UserControl
{
    private readonly TextBlock summary;
    private readonly TextBlock note;
    private readonly SpeechSeparationSlider slider;
    private readonly RecordingSettingChangeObserver observer;
    private readonly Button edit;
    /// <summary>
    /// Null before load and after unload; Refresh, Commit and EditClick all do nothing while it is
    /// null.
    /// </summary>
    private RecordingSetting? setting;

    /// <summary>Creates a compact settings panel.</summary>
    public SpeechSeparationSettingsControl()
    {
        summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .7 };
        note = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(0, 6, 0, 0) };
        slider = new SpeechSeparationSlider();
        summary.SetResourceReference(TextBlock.ForegroundProperty, "AppForegroundBrush");
        note.SetResourceReference(TextBlock.ForegroundProperty, "AppForegroundBrush");
        Content = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 6),
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { summary, slider, (edit = new Button
            {
                Content = SpeechSeparationText.Edit,
                Visibility = Visibility.Visible,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            }), note }
        };
        edit.SetResourceReference(FrameworkElement.StyleProperty, "LinkTextButton");
        edit.Click += EditClick;
        // Any change to one of these named properties re-runs Refresh on the control's dispatcher,
        // so the panel follows language, translation, endpoint and separation edits made
        // elsewhere.
        observer = new RecordingSettingChangeObserver(Dispatcher,
            _ => Refresh(), new[]
            {
                nameof(RecordingSetting.SpeechSeparation),
                "Separation",
                "Lang",
                "IsAutoLangDetect",
                "IsTranslationEnable",
                "TranslationLang",
                "SelectedSpeechEndpointId"
            });
        Loaded += (_, _) =>
        {
            // CommonPresetsOnly is read only here, so it must be set before the control loads.
            if (CommonPresetsOnly)
            {
                slider.HideFineTuning();
                edit.Visibility = Visibility.Collapsed;
                note.Visibility = Visibility.Collapsed;
            }

            // The setting is taken again on every load, so a control that is loaded again attaches
            // to the current settings object.
            setting = AppContext.Settings?.RecordingSetting;
            observer.Observe(setting);
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            // Stops change callbacks for a detached control; the null setting turns later slider
            // commits into no-ops.
            observer.Observe(null);
            setting = null;
        };
        // Only committed values are saved, not every ValueChanged during a drag.
        slider.ValueCommitted += Commit;
    }

    /// <summary>Shows only the common preset row and hides language wording.</summary>
    public bool CommonPresetsOnly { get; set; }

    /// <summary>Returns the streaming configuration for a recording setting.</summary>
    private static StreamingConfig Configuration(RecordingSetting setting)
    {
        // The full streaming configuration is built only to read its Model and
        // EnableAutoDetectLanguage; the audio arguments are fixed values.
        return StreamingConfigBuilder.Build(
            setting,
            "LINEAR16",
            16000, true, StreamingModel.Latest, StreamingModel.LatestEnhanced,
            enableInterimResults: true).Config;
    }

    /// <summary>Gets whether Mixer/Reception shares the speech separation setting.</summary>
    private static bool UsesSharedModeSettings
    {
        get
        {
            // True when either the Mixer or the Reception mode is active for the current user.
            return ApplicationModePolicy.IsActive(
                       AppContext.User,
                       ApplicationStartupMode.Mixer)
                   || ApplicationModePolicy.IsActive(
                       AppContext.User,
                       ApplicationStartupMode.Reception);
        }
    }

    /// <summary>Gets an explanatory note for unsupported or automatic models.</summary>
    private static string ModelNote(StreamingConfig config)
    {
        // In shared modes no model note is shown, so Refresh falls back to the live hint.
        if (UsesSharedModeSettings)
        {
            return string.Empty;
        }

        // Models other than Latest and LatestEnhanced get the unsupported note; Refresh also
        // disables the slider for them unless CommonPresetsOnly or a shared mode applies.
        if (config.Model != StreamingModel.Latest
            && config.Model != StreamingModel.LatestEnhanced)
        {
            return SpeechSeparationText.Get("Unsupported");
        }

        return config.EnableAutoDetectLanguage
            ? SpeechSeparationText.Get("Auto")
            : string.Empty;
    }

    /// <summary>Loads the recording setting's current language and model policy.</summary>
    private void Refresh()
    {
        if (setting == null)
        {
            return;
        }

        // The profile and configuration are read again on every refresh, so the display always
        // reflects the setting's current values.
        var profile = SpeechSeparationSettings.From(setting);
        var config = Configuration(setting);
        var languagePreset = UsesLanguagePreset(profile, config);
        // The slider coerces the value, so a stored 950 displays as 800 and a stored 50 as 100.
        slider.Value = languagePreset
            ? profile.Resolve(setting.Lang, config.EnableAutoDetectLanguage)
            : profile.CommonMilliseconds;
        slider.IsEnabled = CommonPresetsOnly || UsesSharedModeSettings ||
            config.Model == StreamingModel.Latest ||
            config.Model == StreamingModel.LatestEnhanced;
        summary.Text = languagePreset
            ? SpeechSeparationText.Languages + " · " + setting.Lang.GetLangName()
            : SpeechSeparationText.Common;
        var modelNote = ModelNote(config);
        // A model note replaces the live hint; the hint shows only when ModelNote returns empty.
        note.Text = string.IsNullOrEmpty(modelNote)
            ? SpeechSeparationText.LiveHint
            : modelNote;
    }

    /// <summary>Saves a committed slider value when it differs from the displayed one.</summary>
    private void Commit(object? sender, EventArgs e)
    {
        // Skips saving when the settings object has been replaced since load, so the value never
        // lands on a stale setting.
        if (setting == null || !ReferenceEquals(setting, AppContext.Settings?.RecordingSetting))
        {
            return;
        }

        var profile = SpeechSeparationSettings.From(setting);
        var config = Configuration(setting);
        var languagePreset = UsesLanguagePreset(profile, config);
        // The same slot choice as Refresh, so the comparison uses what the slider was loaded with.
        var current = languagePreset
            ? profile.Resolve(setting.Lang, config.EnableAutoDetectLanguage)
            : profile.CommonMilliseconds;
        // The slider holds whole numbers after coercion, so the cast is exact. A release without
        // movement, or a click on the preset that is already selected, saves nothing.
        if ((int)slider.Value == current)
        {
            return;
        }

        if (languagePreset)
        {
            // UsesLanguagePreset requires the key to exist, so this only overwrites an existing
            // language entry and never adds one.
            profile.LanguageMilliseconds[setting.Lang] = (int)slider.Value;
        }
        else
        {
            profile.CommonMilliseconds = (int)slider.Value;
        }

        if (!SpeechSeparationSettingsService.Save(setting, profile))
        {
            // Reloading puts the slider back to whatever the setting holds before the failure is
            // reported.
            Refresh();
            AppSnackbarService.Show(SpeechSeparationText.Get("SaveFailed"),
                Window.GetWindow(this),
                WpfControl.ControlAppearance.Light);
        }
    }

    /// <summary>Opens the optional language-specific preset comparison.</summary>
    private void EditClick(object sender, RoutedEventArgs e)
    {
        // Runs only while the link is shown and the control is still attached to the current
        // settings object.
        if (!edit.IsVisible || setting == null
            || !ReferenceEquals(setting, AppContext.Settings?.RecordingSetting))
        {
            return;
        }

        SpeechSeparationPresetWindow.Open(Window.GetWindow(this));
    }

    /// <summary>Returns whether the selected single-language configuration is active.</summary>
    private bool UsesLanguagePreset(SpeechSeparationSettings profile, StreamingConfig config)
    {
        // The language slot applies only for a single fixed language that already has its own
        // entry; auto-detection, shared modes and the common-only layout all use the common value.
        // The null-forgiving setting is safe because both callers return early on null.
        return !CommonPresetsOnly && !UsesSharedModeSettings
            && !config.EnableAutoDetectLanguage
            && profile.LanguageMilliseconds.ContainsKey(setting!.Lang);
    }
}
