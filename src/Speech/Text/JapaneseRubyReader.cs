/*
 * Finds furigana spans for Japanese text by running a MeCab tagger one line at a time, mapping
 * token readings back to source positions and merging in readings for user-defined words. All
 * shared state is guarded by Gate: the tagger, a 128-entry FIFO result cache, the user entries and
 * the dictionary file stamps. Each read first rechecks the system and user dictionary files and
 * the user word list, and drops the tagger or the cache when they change. Async callers are queued
 * one at a time through AsyncGate before the work runs on the thread pool.
 * MeCabUserDictionaryFiles builds taggers over temporary copies of the user dictionaries and
 * deletes those copies on disposal.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Speech.Text;

public static class JapaneseRubyReader
{
    private static readonly object Gate = new();
    /// <summary>
    /// Results are keyed by exact text, and CacheOrder records insertion order so eviction removes
    /// the oldest entry; a cache hit does not move an entry forward.
    /// </summary>
    private static readonly Dictionary<string, RubySpan[]> Cache = new(StringComparer.Ordinal);
    private static readonly Queue<string> CacheOrder = new();
    private static readonly SemaphoreSlim AsyncGate = new(1, 1);
    private static MeCab.MeCabTagger Tagger;
    private static DirectoryInfo TaggerSnapshot;
    /// <summary>
    /// Set 30 seconds ahead after a failed read; until then, uncached texts return empty without
    /// touching the tagger.
    /// </summary>
    private static DateTime RetryAfter;
    /// <summary>
    /// Starts true so the first read always loads the dictionary stamps and builds a fresh tagger.
    /// </summary>
    private static bool DictionaryMetadataInvalidated = true;
    public static event EventHandler ConfigurationChanged;
    private static IosRubyRules.UserEntry[] UserEntries = [];

    static JapaneseRubyReader()
    {
        // Makes code-page encodings beyond the .NET defaults available through
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Releases the tagger and deletes its temporary user-dictionary copy when the process
        // exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (Gate) DisposeTagger(); };
    }

    public static void InvalidateConfiguration()
    {
        lock (Gate)
        {
            Cache.Clear();
            CacheOrder.Clear();
            DictionaryMetadataInvalidated = true;
            RetryAfter = DateTime.MinValue;
        }
        // Raised outside the lock so handlers that call back into Read do not run while Gate is
        // held.
        ConfigurationChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool ContainsKanji(string text)
    {
        // Enumerating runes checks surrogate-pair characters as single code points; null counts as
        // having no kanji.
        foreach (Rune value in (text ?? string.Empty).EnumerateRunes())
        {
            if (IosRubyRules.IsKanji(value.Value))
            {
                return true;
            }
        }
        return false;
    }
    public static bool HasRubyTarget(string text)
    {
        // A configured user word also counts as a target, matched as an ordinal substring, so text
        // with no kanji is still read when it contains one.
        return ContainsKanji(text) || (!string.IsNullOrEmpty(text) && IosRubyRules.UserEntries(ZalreLia.Contanst.AppConfig.totalDictionary?.dictionaryGroup).Any(entry => text.Contains(entry.Word, StringComparison.Ordinal)));
    }

    public static async Task<RubySpan[]> ReadAsync(string text, CancellationToken cancellationToken = default)
    {
        // Admits one async read at a time to the thread pool, so queued callers wait here instead
        // of blocking pool threads on Gate; cancellation while waiting throws.
        await AsyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await Task.Run(() => Read(text, cancellationToken), cancellationToken).ConfigureAwait(false); }
        finally { AsyncGate.Release(); }
    }
    internal static Task<RubySpan[]> ReadForDisplayAsync(string text, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromResult<RubySpan[]>(null);
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        // that completes the task, such as the thread cancelling the token.
        var completion = new TaskCompletionSource<RubySpan[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Display reads report cancellation as a null result instead of an exception: the task
        // completes with null as soon as the token fires, even while the background read is still
        // queued or running.
        var registration = cancellationToken.Register(() => completion.TrySetResult(null));
        // Not awaited; its errors reach the caller only through completion.
        _ = CompleteDisplayReadAsync(text, cancellationToken, completion, registration);
        return completion.Task;
    }

    private static async Task CompleteDisplayReadAsync(string text, CancellationToken cancellationToken, TaskCompletionSource<RubySpan[]> completion, CancellationTokenRegistration registration)
    {
        bool entered = false;
        try
        {
            // Waits without the token, and entered ensures Release runs only if this wait
            // succeeded; a read cancelled meanwhile leaves right after entering.
            await AsyncGate.WaitAsync().ConfigureAwait(false);
            entered = true;
            if (cancellationToken.IsCancellationRequested) return;
            var value = await Task.Run(() => ReadCore(text, cancellationToken)).ConfigureAwait(false);
            // TrySetResult does nothing if the registration has already completed the task with
            // null.
            completion.TrySetResult(cancellationToken.IsCancellationRequested ? null : value);
        }
        catch (Exception error) { completion.TrySetException(error); }
        finally { if (entered) AsyncGate.Release(); registration.Dispose(); }
    }

    public static RubySpan[] Read(string text, CancellationToken cancellationToken = default)
    {
        // ReadCore returns null only on cancellation, which becomes an OperationCanceledException
        // here; otherwise the caller always gets an array.
        RubySpan[] result = ReadCore(text, cancellationToken);
        if (result is null)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        return result ?? [];
    }

    private static RubySpan[] ReadCore(string text, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return null;
        // Text with nothing to annotate, or whose IosRubyRules.CharacterCount exceeds 500, returns
        // empty before any lock or analysis and is not cached.
        if (string.IsNullOrEmpty(text) || !HasRubyTarget(text) || IosRubyRules.CharacterCount(text) > 500) return [];
        lock (Gate)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested) return null;
                string directory = ZalreLia.Contanst.AppConfig.DictionaryPath.MecabDicPath;
                bool metadataInvalidated;
                // Locks are always taken Gate first and SyncRoot second, the same order
                // CreateTagger uses when it is called under Gate.
                lock (MeCabUserDictionaryFiles.SyncRoot)
                    metadataInvalidated = RefreshDictionaryMetadata(directory, ZalreLia.Contanst.AppConfig.DictionaryPath.GetUserMecabDicPaths());
                // A changed dictionary file invalidates the tagger and every cached result, and
                // clears any failure back-off so a new tagger is built right away.
                if (metadataInvalidated)
                {
                    DisposeTagger();
                    Cache.Clear();
                    CacheOrder.Clear();
                    RetryAfter = DateTime.MinValue;
                    // Cleared only here, after the reset; RefreshDictionaryMetadata sets it back
                    // to true whenever the stamps differ.
                    DictionaryMetadataInvalidated = false;
                }
                IosRubyRules.UserEntry[] newEntries = RefreshUserEntries(ZalreLia.Contanst.AppConfig.totalDictionary?.dictionaryGroup);
                // Cached spans depend on the user words, so any change to the entry list empties
                // the cache.
                if (!UserEntries.SequenceEqual(newEntries))
                {
                    Cache.Clear();
                    CacheOrder.Clear();
                    UserEntries = newEntries;
                }
                if (Cache.TryGetValue(text, out RubySpan[] cached)) return cached;
                if (DateTime.UtcNow < RetryAfter) return [];
                // Built lazily and rebuilt after any disposal; if creation throws, the catch below
                // starts the 30-second back-off.
                Tagger ??= MeCabUserDictionaryFiles.CreateTagger(directory, out TaggerSnapshot);
                var merged = new List<RubySpan>();
                (string output, int[] sourceIndexes, RubySpan[] userReadings) = IosRubyRules.ProtectUserWords(text, UserEntries);
                var offset = 0;
                while (offset < output.Length)
                {
                    if (cancellationToken.IsCancellationRequested) return null;
                    var lineEnd = output.IndexOfAny(['\r', '\n'], offset);
                    if (lineEnd < 0) lineEnd = output.Length;
                    // Each space becomes exactly one full-width character, so a position in line
                    // still equals the position in output counted from offset.
                    var line = output.Substring(offset, lineEnd - offset).Replace(' ', '＿');
                    var position = 0;
                    var tokens = new List<IosRubyRules.Token>();
                    foreach (var lexeme in Tagger.ParseToNodes(line))
                    {
                        var surface = lexeme.Surface;
                        if (lexeme.CharType == 0 || string.IsNullOrEmpty(surface) || string.IsNullOrEmpty(lexeme.Feature)) continue;
                        // Positions are found by searching for the surface forward from the end of
                        // the previous token; a surface that is not found is dropped rather than
                        // misplaced.
                        var index = line.IndexOf(surface, position, StringComparison.Ordinal);
                        if (index < 0) continue;
                        position = index + surface.Length;
                        var fields = lexeme.Feature.Split(',');
                        // The feature string is comma-separated; field 7 and field 0, when
                        // present, are passed as the third and fourth Token arguments, and null
                        // when missing.
                        tokens.Add(new(index, surface, fields.Length > 7 ? fields[7] : null, fields.Length > 0 ? fields[0] : null));
                    }
                    foreach (var value in IosRubyRules.ReplaceReadings(line, IosRubyRules.TokenSpans(tokens)))
                    {
                        // value.Start is relative to the line, so adding offset turns it into a
                        // position in output.
                        var start = offset + value.Start;
                        var end = start + value.Length - 1;
                        // sourceIndexes maps output positions back into text, with negatives for
                        // characters that have no source; a span is kept only if both ends map and
                        // the mapped range is contiguous. Example: a length-3 span whose ends map
                        // to 10 and 12 becomes (10, 3, reading); if they map to 10 and 15, it is
                        // dropped.
                        if (sourceIndexes[start] >= 0 && sourceIndexes[end] >= 0 &&
                            sourceIndexes[end] - sourceIndexes[start] == value.Length - 1)
                        {
                            merged.Add(new(sourceIndexes[start], value.Length, value.Reading));
                        }
                    }
                    // Skips the single line-break character at lineEnd.
                    offset = lineEnd + 1;
                }
                if (cancellationToken.IsCancellationRequested) return null;
                merged.AddRange(userReadings);
                // User-word readings are appended after analysis, and OrderBy then sorts all spans
                // by their start in the source text.
                var result = merged.OrderBy(span => span.Start).ToArray();
                // Texts over 8192 characters are returned but never cached; at 128 entries the
                // oldest insertion is evicted, so the 129th distinct text pushes out the first.
                if (text.Length <= 8192)
                {
                    if (Cache.Count >= 128) Cache.Remove(CacheOrder.Dequeue());
                    Cache[text] = result;
                    CacheOrder.Enqueue(text);
                }
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // Any failure other than cancellation drops the tagger, starts a 30-second
                // back-off and returns an uncached empty result.
                ClsLog.Error(error);
                DisposeTagger();
                RetryAfter = DateTime.UtcNow.AddSeconds(30);
                return [];
            }
        }
    }

    private static void DisposeTagger()
    {
        var tagger = Tagger;
        var snapshot = TaggerSnapshot;
        // The fields are cleared before disposal, so a throwing Dispose never leaves a disposed
        // tagger in place.
        Tagger = null;
        TaggerSnapshot = null;
        MeCabUserDictionaryFiles.DisposeTagger(tagger, snapshot);
    }
    private static readonly string[] SystemDictionaryFiles = ["char.bin", "dicrc", "matrix.bin", "sys.dic", "unk.dic"];
    private static string snapshotDirectory;
    private static string snapshotWorkingDirectory;
    private static string[] snapshotUsers = [];
    private static FileInfo[] snapshotFiles = [];
    private static (bool Exists, long Ticks, long Length)[] stamps = [];
    private static (bool Exists, long Ticks, long Length)[] pendingStamps = [];

    /// <summary>
    /// Returns true when any dictionary file's existence, write time or length differs from the
    /// previous call, or when a reset is pending. The FileInfo list is rebuilt only when the
    /// directory, the user paths or the working directory change, and a rebuild zeroes the stamps
    /// and marks a reset.
    /// </summary>
    private static bool RefreshDictionaryMetadata(string directory, string[] users)
    {
        bool configurationChanged = directory != snapshotDirectory || !snapshotUsers.SequenceEqual(users);
        // The working directory is recorded only when some path is relative, so changing it
        // re-resolves relative paths while fully qualified ones ignore it.
        string workingDirectory = !Path.IsPathFullyQualified(directory) || users.Any(path => !Path.IsPathFullyQualified(path))
            ? Directory.GetCurrentDirectory() : null;
        if (configurationChanged || workingDirectory != snapshotWorkingDirectory)
        {
            FileInfo[] files = SystemDictionaryFiles.Select(name => new FileInfo(Path.Combine(directory, name)))
                .Concat(users.Select(path => new FileInfo(path))).ToArray();
            snapshotDirectory = directory;
            snapshotWorkingDirectory = workingDirectory;
            snapshotUsers = users.ToArray();
            snapshotFiles = files;
            stamps = new (bool, long, long)[files.Length];
            pendingStamps = new (bool, long, long)[files.Length];
            DictionaryMetadataInvalidated = true;
        }
        bool changed = DictionaryMetadataInvalidated;
        for (int index = 0; index < snapshotFiles.Length; index++)
        {
            FileInfo file = snapshotFiles[index];
            // Refresh is needed because FileInfo keeps the state it read on first access.
            file.Refresh();
            pendingStamps[index] = file.Exists ? (true, file.LastWriteTimeUtc.Ticks, file.Length) : (false, 0L, 0L);
            changed |= pendingStamps[index] != stamps[index];
        }
        (stamps, pendingStamps) = (pendingStamps, stamps);
        DictionaryMetadataInvalidated = changed;
        return changed;
    }
    private static IosRubyRules.UserEntry[] cachedUserEntries = [];
    private static bool rawGroupEnabled;
    private static (bool Present, bool Enable, string Word, string Reading)[] rawEntries;
    /// <summary>
    /// Returns the same cached array while the group is unchanged. Each item's presence, enable
    /// flag, word and reading is compared with the tuple snapshot from the last call, so edits made
    /// inside the existing item objects are still caught. A disabled or missing group yields an
    /// empty list and discards the snapshot.
    /// </summary>
    private static IosRubyRules.UserEntry[] RefreshUserEntries(ZalreLia.Models.DictionaryGroup group)
    {
        var items = group?.dictionary;
        int count = items?.Length ?? 0;
        bool enabled = group?.enable ?? false;
        if (!enabled || items is null)
        {
            rawEntries = null;
            return cachedUserEntries = [];
        }
        bool changed = rawEntries is null || rawEntries.Length != count || rawGroupEnabled != enabled;
        for (int index = 0; !changed && index < count; index++)
        {
            var item = items[index];
            var previous = rawEntries[index];
            changed = previous.Present != (item is not null) || previous.Enable != (item?.enable ?? false) ||
                previous.Word != item?.word || previous.Reading != item?.reading;
        }
        if (!changed) return cachedUserEntries;
        var raw = new (bool Present, bool Enable, string Word, string Reading)[count];
        // Entries are built from fresh item copies that hold the snapshot values, not from the
        // live configuration objects.
        var items2 = new ZalreLia.Models.DictionaryGroupItem[count];
        for (int index = 0; index < count; index++)
        {
            var item = items[index];
            raw[index] = (item is not null, item?.enable ?? false, item?.word, item?.reading);
            if (item is not null) items2[index] = new ZalreLia.Models.DictionaryGroupItem { enable = raw[index].Enable, word = raw[index].Word, reading = raw[index].Reading };
        }
        var entries = IosRubyRules.UserEntries(new ZalreLia.Models.DictionaryGroup { enable = enabled, dictionary = items2 });
        rawEntries = raw;
        rawGroupEnabled = enabled;
        return cachedUserEntries = entries;
    }
}

internal static class MeCabUserDictionaryFiles
{
    /// <summary>
    /// Guards reading the user dictionary paths and copying those files; ReadCore holds it while
    /// stamping the same files.
    /// </summary>
    internal static readonly object SyncRoot = new();

    internal static MeCab.MeCabTagger CreateTagger(string systemDictionaryPath, out DirectoryInfo snapshot)
    {
        snapshot = null;
        try
        {
            string[] users;
            lock (SyncRoot)
            {
                users = ZalreLia.Contanst.AppConfig.DictionaryPath.GetUserMecabDicPaths();
                // With no user dictionaries, no directory is made and snapshot stays null.
                if (users.Length > 0)
                {
                    // Each tagger gets its own temporary directory of user-dictionary copies and
                    // is created over those copies rather than over the configured paths.
                    snapshot = Directory.CreateTempSubdirectory("yy-mecab-");
                    for (int index = 0; index < users.Length; index++)
                    {
                        string copy = Path.Combine(snapshot.FullName, Path.GetFileName(users[index]));
                        File.Copy(users[index], copy);
                        users[index] = copy;
                    }
                }
            }
            return MeCab.MeCabTagger.Create(new MeCab.MeCabParam { DicDir = systemDictionaryPath, UserDic = users });
        }
        catch
        {
            // If copying or tagger creation fails, the partial copy is deleted and the error is
            // rethrown to the caller.
            DeleteSnapshot(snapshot);
            throw;
        }
    }

    internal static void DisposeTagger(MeCab.MeCabTagger tagger, DirectoryInfo snapshot)
    {
        try
        {
            tagger?.Dispose();
        }
        finally
        {
            // The copy is deleted even when Dispose throws.
            DeleteSnapshot(snapshot);
        }
    }

    private static void DeleteSnapshot(DirectoryInfo snapshot)
    {
        if (snapshot is null)
        {
            return;
        }
        // IO and access errors while deleting are logged, not thrown, so cleanup during disposal
        // or at process exit cannot fail from them.
        try
        {
            snapshot.Delete(recursive: true);
        }
        catch (IOException error)
        {
            ClsLog.Error(error);
        }
        catch (UnauthorizedAccessException error)
        {
            ClsLog.Error(error);
        }
    }
}
