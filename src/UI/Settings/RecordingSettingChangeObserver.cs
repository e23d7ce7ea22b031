/*
 * Watches one RecordingSetting for changes to a fixed set of property names and reports each
 * matching change on the owner's dispatcher. Observe re-targets it (null detaches), and Refresh
 * reports every watched name once so the owner can resync from the current values.
 */
using System.ComponentModel;
using System.Windows.Threading;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

internal sealed class RecordingSettingChangeObserver
{
    private readonly Dispatcher dispatcher;
    private readonly Action<string> changed;
    private readonly HashSet<string> propertyNames;
    private RecordingSetting? setting;

    internal RecordingSettingChangeObserver(Dispatcher dispatcher, Action<string> changed, params string[] propertyNames)
    {
        this.dispatcher = dispatcher;
        this.changed = changed;
        this.propertyNames = new HashSet<string>(propertyNames, StringComparer.Ordinal);
    }

    internal void Observe(RecordingSetting? next)
    {
        if (ReferenceEquals(setting, next)) return;
        if (setting != null) setting.PropertyChanged -= OnPropertyChanged;
        setting = next;
        if (setting != null) setting.PropertyChanged += OnPropertyChanged;
    }

    internal void Refresh()
    {
        if (setting == null) return;
        foreach (var name in propertyNames)
            Report(name);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change from a settings object that is no longer observed is ignored.
        if (!ReferenceEquals(sender, setting) || e.PropertyName == null || !propertyNames.Contains(e.PropertyName)) return;
        Report(e.PropertyName);
    }

    private void Report(string name)
    {
        if (dispatcher.CheckAccess()) changed(name);
        else dispatcher.BeginInvoke(() => changed(name));
    }
}
