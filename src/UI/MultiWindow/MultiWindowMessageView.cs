/*
 * Mirrors a source list of DisplayMessage objects into Items, giving each source message a Row
 * that holds its display copy, its route and its cached or in-flight translation. Collection and
 * property change events all go through Schedule, which merges them into one DataBind-priority
 * dispatcher pass that resyncs rows, refreshes changed ones and then reorders Items with
 * Reconcile. A translation is requested when an item's element is loaded through
 * MultiWindowMessageHost, or when a row already shown is updated. Reconfigure and Dispose raise a
 * generation counter and cancel a token, so results from an earlier filter or a disposed view are
 * dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.UI.Panels;

namespace ZalreLia.UI.MultiWindow;

internal sealed class MultiWindowMessageView : IDisposable
{
    private readonly IList source;
    private readonly Dispatcher dispatcher;
    private readonly Func<bool> current;
    private readonly Func<string, string, string, Task<string>> translate;
    private readonly Func<DisplayMessage, bool> needsTranslation;
    private readonly Func<DisplayMessage, int?> routing;
    private readonly Func<DisplayMessage, string> speakerKey;
    /// <summary>
    /// Keyed by source message, while targets maps each row's current display copy back to the same
    /// Row; both are updated together whenever a Target is replaced or a row is removed.
    /// </summary>
    private readonly Dictionary<DisplayMessage, Row> rows = [];
    private readonly Dictionary<DisplayMessage, Row> targets = [];
    /// <summary>
    /// Source messages whose properties changed since the last dispatcher pass; the pass clears it.
    /// </summary>
    private readonly HashSet<DisplayMessage> dirty = [];
    private readonly SemaphoreSlim translationGate = new(2);
    private Func<DisplayMessage, bool> includes;
    private Action<DisplayMessage> prepare;
    /// <summary>
    /// The queued pass, kept so that at most one is pending at a time.
    /// </summary>
    private DispatcherOperation pending;
    private bool disposed;
    private bool resync;
    /// <summary>
    /// Raised by Reconfigure and Dispose; a Translate started under an older value neither applies
    /// its result nor clears the pending markers.
    /// </summary>
    private int generation;
    /// <summary>
    /// Token handed to each Translate; cancelled and replaced by Reconfigure so translations still
    /// waiting on the gate stop.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    internal ObservableCollectionEX<DisplayMessage> Items { get; } = [];

    internal MultiWindowMessageView(
        IList source,
        Dispatcher dispatcher,
        Func<DisplayMessage, bool> includes,
        Action<DisplayMessage> prepare,
        Func<bool> current,
        Func<string, string, string, Task<string>> translate,
        Func<DisplayMessage, bool> needsTranslation = null,
        Func<DisplayMessage, int?> routing = null,
        Func<DisplayMessage, string> speakerKey = null)
    {
        this.source = source;
        this.dispatcher = dispatcher;
        this.includes = includes;
        this.prepare = prepare;
        this.current = current;
        this.translate = translate;
        // By default every message qualifies for translation and the route is MixerInputSlot.
        this.needsTranslation = needsTranslation ?? (_ => true);
        this.routing = routing ?? (message => message.MixerInputSlot);
        this.speakerKey = speakerKey;
        // A source that does not raise change events is read again only when
        // ApplyReceivedTranslation meets an unknown message and calls Resync.
        if (source is INotifyCollectionChanged collection)
        {
            collection.CollectionChanged += Changed;
        }
        Resync();
    }

    internal bool UsesSource(IList collection) => ReferenceEquals(source, collection);

    /// <summary>
    /// Checks display copies, not source messages, so passing a source message returns false.
    /// </summary>
    internal bool Owns(DisplayMessage value) => value != null && targets.ContainsKey(value);

    internal void Reconfigure(Func<DisplayMessage, bool> filter, Action<DisplayMessage> apply)
    {
        // A new generation and token make every in-flight Translate drop its result; the pending
        // markers are cleared so RequestTranslation can start again under the new filter.
        generation++;
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new();
        includes = filter;
        prepare = apply;
        foreach (var row in rows.Values)
        {
            row.PendingContent = null;
            row.PendingLanguage = null;
            // Each copy is rebuilt with the new prepare action before Reconcile applies the new
            // include filter.
            Update(row);
        }
        Reconcile();
    }

    private void Changed(object sender, NotifyCollectionChangedEventArgs args)
    {
        Schedule(null, true);
    }

    private void PropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        Schedule(sender as DisplayMessage, false);
    }

    /// <summary>
    /// Moves onto the dispatcher thread, records the work, and queues a pass only if none is still
    /// Pending. When current() is false the pass returns without clearing dirty or resync, so that
    /// work is kept for the next pass.
    /// </summary>
    private void Schedule(DisplayMessage message, bool sync)
    {
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => Schedule(message, sync)));
            return;
        }
        if (disposed)
        {
            return;
        }
        if (message != null)
        {
            dirty.Add(message);
        }
        resync |= sync;
        // For example, three property changes before the pass runs queue one pass that updates all
        // three rows.
        if (pending?.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }
        pending = dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            pending = null;
            if (disposed || !current())
            {
                return;
            }
            if (resync)
            {
                resync = false;
                Resync();
            }
            // Enumerates a snapshot, so additions to dirty during Update do not break the loop.
            foreach (var item in dirty.ToArray())
            {
                if (rows.TryGetValue(item, out var row))
                {
                    Update(row);
                }
            }
            dirty.Clear();
            Reconcile();
        }));
    }

    /// <summary>
    /// Drops rows whose message left the source, unsubscribing from it and removing its copy from
    /// targets, then adds rows for new messages. A message listed twice gets only one row.
    /// </summary>
    private void Resync()
    {
        var current = source.OfType<DisplayMessage>().ToArray();
        var present = new HashSet<DisplayMessage>(current);
        // ToArray is needed because rows is changed inside the loop.
        foreach (var item in rows.Keys.Where(item => !present.Contains(item)).ToArray())
        {
            item.PropertyChanged -= PropertyChanged;
            targets.Remove(rows[item].Target);
            rows.Remove(item);
        }
        foreach (var item in current)
        {
            if (rows.ContainsKey(item))
            {
                continue;
            }
            var row = new Row { Source = item };
            rows.Add(item, row);
            item.PropertyChanged += PropertyChanged;
            Update(row);
        }
        Reconcile();
    }

    private void Update(Row row)
    {
        // Each update builds a fresh copy and runs prepare on it. The cached translation is
        // restored only when the display language and the source content still match the cache and
        // the copy has no translation of its own in that language.
        var message = row.Source.CreateDisplayCopy();
        prepare(message);
        if (message.DisplayIsTranslationEnable == true &&
            message.DisplayTranslationLang == row.CachedLanguage && row.Source.Content == row.CachedContent &&
            !string.IsNullOrWhiteSpace(row.CachedTranslation) &&
            ((int)message.RawTranslateLanguage != message.DisplayTranslationLang || string.IsNullOrWhiteSpace(message.TranslateContent)))
        {
            message.TranslateContent = row.CachedTranslation;
            message.RawTranslateLanguage = (LangEnumes)row.CachedLanguage.Value;
            message.IsTranslationDisplayReady = true;
        }
        var route = routing(message);
        // The first update adopts the copy; a route change swaps in the new object; otherwise
        // values are copied onto the existing Target so bound items keep the same object.
        if (row.Target == null)
        {
            row.Target = message;
            row.Route = route;
            targets[message] = row;
        }
        else if (row.Route != route)
        {
            // The new copy takes the old one's place in Items and targets; if the old one was not
            // in Items, Reconcile inserts the new one later.
            var old = row.Target;
            var index = Items.IndexOf(old);
            targets.Remove(old);
            row.Target = message;
            row.Route = route;
            targets[message] = row;
            if (index >= 0)
            {
                Items[index] = message;
            }
        }
        else
        {
            // The edit, icon and highlight values are copied here in addition to
            // CopyDisplayMessage, then every property is announced as changed.
            var target = row.Target;
            PanelStreamMessageCollectionHelper.CopyDisplayMessage(target, message);
            target.EditBaseValue = message.EditBaseValue;
            target.EditBaseValueFirst = message.EditBaseValueFirst;
            target.EditBaseValueSecond = message.EditBaseValueSecond;
            target.MixerSpeakerIcon = message.MixerSpeakerIcon;
            target.TranslationSpeechHighlight = message.TranslationSpeechHighlight;
            target.NotifyAllPropertiesChanged();
        }
        // A row shown once keeps asking for a translation after each update; RequestTranslation
        // turns away those that need none.
        if (row.Visible)
        {
            RequestTranslation(row.Target);
        }
    }

    /// <summary>
    /// Builds the wanted order from the source order, keeping only included messages that have
    /// rows. A name is hidden when its speaker key equals the previous row's key: keys A, A, B, A
    /// hide only the second name. A null key never hides and resets the comparison.
    /// </summary>
    private void Reconcile()
    {
        var ordered = source.OfType<DisplayMessage>()
            .Where(includes)
            .Where(rows.ContainsKey)
            .Select(item => rows[item].Target)
            .ToArray();
        string previous = null;
        foreach (var item in ordered)
        {
            var key = speakerKey?.Invoke(item);
            item.SetSpeakerNameHidden(key != null && key == previous);
            previous = key;
        }
        // Makes Items match position by position: for Items [x, y, z] and ordered [y, x], y is
        // moved from 1 to 0, x then matches, and z is trimmed from the end.
        for (var index = 0; index < ordered.Length; index++)
        {
            if (index < Items.Count && ReferenceEquals(Items[index], ordered[index]))
            {
                continue;
            }
            var existing = Items.IndexOf(ordered[index]);
            if (existing >= 0)
            {
                Items.Move(existing, index);
            }
            else
            {
                Items.Insert(index, ordered[index]);
            }
        }
        while (Items.Count > ordered.Length)
        {
            Items.RemoveAt(Items.Count - 1);
        }
    }

    /// <summary>
    /// Caches a translation received from elsewhere when the target has translation on and the
    /// language matches its target language, then rebuilds the copy so Update applies the cache.
    /// The cache records the source content at the time of receipt.
    /// </summary>
    internal void ApplyReceivedTranslation(DisplayMessage source, string language, string text, Func<DisplayMessage, LangEnumes?> getTargetLanguage)
    {
        if (disposed || !current() || !includes(source))
        {
            return;
        }
        if (!rows.ContainsKey(source))
        {
            Resync();
        }
        if (rows.TryGetValue(source, out var row) && row.Target.DisplayIsTranslationEnable == true &&
            getTargetLanguage(row.Target) is LangEnumes targetLanguage &&
            PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(language, targetLanguage.GetSocketLang()))
        {
            row.CachedContent = source.Content;
            row.CachedLanguage = (int)targetLanguage;
            row.CachedTranslation = text;
            Update(row);
        }
    }

    /// <summary>
    /// Marks the row as shown, then skips excluded messages, operator summaries, script
    /// translations, recordings, RemarkID 0, empty content and copies already translated into the
    /// display language.
    /// </summary>
    internal void RequestTranslation(DisplayMessage message)
    {
        if (message == null || disposed || !current() || translate == null || !targets.TryGetValue(message, out var row))
        {
            return;
        }
        row.Visible = true;
        if (!includes(row.Source) || !needsTranslation(row.Source) || message.IsOperatorSummary || message.HasScriptTranslation ||
            message.Status == MessageStatusEnum.Recording || message.RemarkID == 0 ||
            message.DisplayIsTranslationEnable != true || message.DisplayTranslationLang is not int language ||
            string.IsNullOrWhiteSpace(message.Content) ||
            ((int)message.RawTranslateLanguage == language && !string.IsNullOrWhiteSpace(message.TranslateContent)))
        {
            return;
        }
        var text = message.Content;
        // The same text and language are already being requested.
        if (row.PendingContent == text && row.PendingLanguage == language)
        {
            return;
        }
        // A missing source language defaults to "japanese"; when it equals the target's socket
        // language, the content serves as its own translation and no request is made.
        var sourceLanguage = message.RawLanguage;
        if (string.IsNullOrWhiteSpace(sourceLanguage))
        {
            sourceLanguage = "japanese";
        }
        if (string.Equals(sourceLanguage, EnumEx.GetSocketLang(language), StringComparison.OrdinalIgnoreCase))
        {
            message.TranslateContent = text;
            message.RawTranslateLanguage = (LangEnumes)language;
            message.IsTranslationDisplayReady = true;
            message.NotifyAllPropertiesChanged();
            return;
        }
        // These markers block duplicate requests for this text and language until Translate
        // finishes.
        row.PendingContent = text;
        row.PendingLanguage = language;
        _ = Translate(row, text, sourceLanguage, language, generation, lifetime.Token);
    }

    /// <summary>
    /// Rechecks Current before and after the call, and also drops an empty result or one arriving
    /// when the target already holds a translation in that language. Cancellation is ignored and
    /// other errors are logged. The gate is released only if it was entered, and the markers are
    /// cleared only if they still belong to this request.
    /// </summary>
    private async Task Translate(Row row, string text, string sourceLanguage, int language, int version, CancellationToken token)
    {
        var entered = false;
        try
        {
            await translationGate.WaitAsync(token);
            entered = true;
            if (!Current())
            {
                return;
            }
            var result = await translate(text, sourceLanguage, EnumEx.GetSocketLang(language));
            if (string.IsNullOrWhiteSpace(result) || !Current())
            {
                return;
            }
            if ((int)row.Target.RawTranslateLanguage == language && !string.IsNullOrWhiteSpace(row.Target.TranslateContent))
            {
                return;
            }
            row.CachedContent = text;
            row.CachedLanguage = language;
            row.CachedTranslation = result;
            row.Target.TranslateContent = result;
            row.Target.RawTranslateLanguage = (LangEnumes)language;
            row.Target.IsTranslationDisplayReady = true;
            row.Target.NotifyAllPropertiesChanged();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ClsLog.Error(exception);
        }
        finally
        {
            if (entered)
            {
                translationGate.Release();
            }
            if (version == generation && row.PendingContent == text && row.PendingLanguage == language)
            {
                row.PendingContent = null;
                row.PendingLanguage = null;
            }
        }
        // True only while the result is still wanted: same generation, token not cancelled, view
        // live, row present, text unchanged, message still included, and target still showing this
        // language.
        bool Current() => !disposed && !token.IsCancellationRequested && version == generation && current() &&
            rows.ContainsKey(row.Source) && !row.Source.HasScriptTranslation && row.Source.Content == text &&
            includes(row.Source) && row.Target.DisplayTranslationLang == language && row.Target.DisplayIsTranslationEnable == true;
    }

    internal Style ItemStyle(Style basedOn)
    {
        // The empty Binding sets Message to the item's DataContext, so MultiWindowMessageHost asks
        // this view for a translation as each item appears.
        var style = new Style(typeof(ListViewItem), basedOn);
        style.Setters.Add(new Setter(MultiWindowMessageHost.OwnerProperty, this));
        style.Setters.Add(new Setter(MultiWindowMessageHost.MessageProperty, new Binding()));
        return style;
    }

    /// <summary>
    /// Runs once; stops translations, aborts the queued pass, unsubscribes every handler and
    /// empties every collection, Items included.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        generation++;
        lifetime.Cancel();
        lifetime.Dispose();
        pending?.Abort();
        if (source is INotifyCollectionChanged collection)
        {
            collection.CollectionChanged -= Changed;
        }
        foreach (var item in rows.Keys)
        {
            item.PropertyChanged -= PropertyChanged;
        }
        rows.Clear();
        targets.Clear();
        dirty.Clear();
        Items.Clear();
    }

    /// <summary>
    /// Per-message state: the current copy and its route, whether it was shown, the last
    /// translation with the content and language it was made for, and the content and language of
    /// an in-flight request.
    /// </summary>
    private sealed class Row
    {
        internal DisplayMessage Source;
        internal DisplayMessage Target;
        internal bool Visible;
        internal int? Route;
        internal string CachedContent;
        internal string CachedTranslation;
        internal string PendingContent;
        internal int? CachedLanguage;
        internal int? PendingLanguage;
    }
}

/// <summary>
/// Attached properties linking a list item to its view: when Message changes, the item asks Owner
/// for a translation at once if loaded, otherwise on Loaded.
/// </summary>
internal static class MultiWindowMessageHost
{
    internal static readonly DependencyProperty OwnerProperty = DependencyProperty.RegisterAttached(
        "Owner", typeof(MultiWindowMessageView), typeof(MultiWindowMessageHost));

    internal static readonly DependencyProperty MessageProperty = DependencyProperty.RegisterAttached(
        "Message", typeof(DisplayMessage), typeof(MultiWindowMessageHost), new PropertyMetadata(null, Changed));

    private static void Changed(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is not FrameworkElement element)
        {
            return;
        }
        // Removing before adding keeps a single Loaded handler however often Message changes.
        element.Loaded -= Loaded;
        element.Loaded += Loaded;
        if (element.IsLoaded)
        {
            Request(element);
        }
    }

    private static void Loaded(object sender, RoutedEventArgs args)
    {
        Request((FrameworkElement)sender);
    }

    private static void Request(FrameworkElement element)
    {
        (element.GetValue(OwnerProperty) as MultiWindowMessageView)?.RequestTranslation(element.GetValue(MessageProperty) as DisplayMessage);
    }
}
