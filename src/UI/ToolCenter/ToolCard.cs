/*
 * Builds the display state of one Tool Center card from a fixed identity, a shared pin list and a
 * replaceable ToolCenterContext. Every text, visibility and the open flag is computed on read,
 * with nothing cached. IsAvailable and AvailabilityText feed ActionText, ScopeText, UsageHint and
 * CanOpen. After the context or the pins change, Refresh must be called so that bindings read
 * every property again.
 */
using System.ComponentModel;
using System.Windows;
using ZalreLia.Models;
using ZalreLia.UI.Shared;

namespace ZalreLia.UI.ToolCenter;

public sealed class ToolCard : INotifyPropertyChanged
{
    public const string StandardModeId = "standard";
    private readonly ToolShortcuts shortcuts;
    /// <summary>
    /// Starts from the record's defaults (Standard active and next, a meeting present, AI and
    /// switching allowed) until Refresh supplies a context.
    /// </summary>
    private ToolCenterContext context = new();

    public ToolCard(
        string id,
        string category,
        string title,
        string description,
        string features,
        string keywords,
        DataTemplate? artwork,
        ToolShortcuts shortcuts,
        DataTemplate? icon)
    {
        Id = id;
        Category = category;
        Title = title;
        Description = description;
        Features = features;
        Keywords = keywords;
        Artwork = artwork;
        this.shortcuts = shortcuts;
        Icon = icon;
    }

    public string Id { get; }
    public string Category { get; }
    public string Title { get; }
    public string Description { get; }
    public string Features { get; }
    public string Keywords { get; }
    public DataTemplate? Artwork { get; }
    public DataTemplate? Icon { get; }

    /// <summary>
    /// Ids other than the three mode ids yield null, which marks the card as a tool rather than a
    /// mode.
    /// </summary>
    public ApplicationStartupMode? Mode => Id switch
    {
        StandardModeId => ApplicationStartupMode.Standard,
        "reception" => ApplicationStartupMode.Reception,
        "mixer" => ApplicationStartupMode.Mixer,
        _ => null
    };

    public bool IsMode => Mode != null;
    /// <summary>
    /// For a tool card Mode is null, and comparing null with the non-nullable ActiveMode gives
    /// false, so a tool is never current.
    /// </summary>
    public bool IsCurrentMode => Mode == context.ActiveMode;
    public bool IsCurrentStandardMode => IsCurrentMode && Mode == ApplicationStartupMode.Standard;
    public Visibility ActionVisibility
        => IsCurrentStandardMode ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The mixer id is excluded even though it maps to a mode, so its card always reads ComingSoon
    /// and can never open.
    /// </summary>
    public bool IsAvailable => Id != "mixer" && (IsMode || ToolShortcuts.IsAvailable(Id));
    public bool IsPinned => shortcuts.Contains(Id);

    public Visibility MenuVisibility => IsMode || !IsPinned
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility PinVisibility => IsMode ? Visibility.Collapsed : Visibility.Visible;

    public string PinText => IsPinned ? ToolCenterText.Unpin : ToolCenterText.Pin;

    /// <summary>
    /// Example: with Standard active, the Reception card reads SwitchAndRestart and the Standard
    /// card reads InUse; with Reception active, the Reception card reads OpenModeControls.
    /// </summary>
    public string ActionText => IsAvailable
        ? IsMode
            ? IsCurrentMode
                ? IsCurrentStandardMode
                    ? ToolCenterText.InUse
                    : ToolCenterText.OpenModeControls
                : ToolCenterText.SwitchAndRestart
            : ToolCenterText.Open
        : ToolCenterText.ComingSoon;

    public string ActionToolTip => IsAvailable
        ? IsMode && !IsCurrentMode ? ToolCenterText.SwitchHint : Description
        : ToolCenterText.ComingSoon;

    public string ScopeText => !IsAvailable
        ? ToolCenterText.ComingSoon
        : IsMode
            ? IsCurrentMode
                ? ToolCenterText.InUse
                : Mode == context.NextMode
                    ? ToolCenterText.NextStartup
                    : ToolCenterText.RestartRequired
            : Id is "service-response" or "speech-separation"
                ? ToolCenterText.AllModes
                : ToolCenterText.StandardAndMixer;

    /// <summary>
    /// Returns the first blocker found, or empty when the card may open; CanOpen,
    /// AvailabilityVisibility and UsageHint all depend on that empty value.
    /// </summary>
    public string AvailabilityText
    {
        get
        {
            if (!IsAvailable) return ToolCenterText.ComingSoon;
            if (IsMode)
            {
                // A forced Reception blocks every other mode card, Standard included, and this is
                // checked before the switching policy.
                if (context.ReceptionForced && Mode != ApplicationStartupMode.Reception)
                    return ApplicationModeText.Forced;
                if (Mode != ApplicationStartupMode.Standard && !context.CanSwitchModes)
                    return ApplicationModeText.CorporateOnly;
                return string.Empty;
            }

            // The order of checks matters: mode support comes first, then the two tools usable
            // without a meeting, then the meeting requirement (multi-window is exempt), then AI
            // access for graphic recording.
            if (!ToolShortcuts.SupportsMode(Id, context.ActiveMode))
                return ToolCenterText.RequiresStandardOrMixer;
            if (Id is "service-response" or "speech-separation") return string.Empty;
            if (!context.HasMeeting && Id != "multi-window") return ToolCenterText.RequiresMeeting;
            if (Id == "graphic-recording" && !context.CanUseAi)
                return ToolCenterText.GraphicRecordingUnavailable;
            return string.Empty;
        }
    }

    /// <summary>
    /// Editor and graphic recording keep the meeting hint even when nothing blocks them, so the
    /// hint still shows while CanOpen is true.
    /// </summary>
    public string UsageHint => AvailabilityText.Length > 0
        ? AvailabilityText
        : Id is "editor" or "graphic-recording"
            ? ToolCenterText.RequiresMeeting
            : string.Empty;

    public Visibility UsageHintVisibility => UsageHint.Length == 0
        ? Visibility.Collapsed
        : Visibility.Visible;

    public bool CanOpen => IsAvailable && !IsCurrentStandardMode && AvailabilityText.Length == 0;

    public Visibility AvailabilityVisibility => AvailabilityText.Length == 0
        ? Visibility.Collapsed
        : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null argument keeps the current context but still raises the event, which covers pin
    /// changes; a null property name tells WPF bindings that all properties changed.
    /// </summary>
    internal void Refresh(ToolCenterContext? next = null)
    {
        if (next != null) context = next;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
