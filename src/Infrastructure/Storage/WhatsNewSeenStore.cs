/*
 * Records, as one small file per release, that the release's What's New card was shown, and
 * answers whether it was. Receipt validates the release and builds its path. MarkSeen writes
 * through a temporary file, and HasSeen reads the file back and compares it.
 */
namespace ZalreLia.Infrastructure.Storage;

/// <summary>
/// "What's New since version N" receipt store.
///
/// At most one <c>&lt;release&gt;.seen</c> receipt file per release in a dedicated
/// folder, holding exactly the release string ("5.0.2"). Independent of
/// settings.json: nothing here reads or writes shared settings, and the absence of
/// any file simply means "not seen yet".
///
/// - The path is built only from a canonical three-part release version.
/// - The receipt is replaced atomically (temp + File.Move overwrite), so a crash
///   mid-write leaves either the old content or the new content, never a partial
///   file; a temp left behind by a prior crash is never a receipt.
/// - The store never scans the directory.
/// </summary>
internal sealed class WhatsNewSeenStore
{
    private readonly string folder;

    internal WhatsNewSeenStore(string folder)
    {
        this.folder = folder;
    }

    private string Receipt(string release)
    {
        // A potential path component is refused unless it is a canonical
        // release-shaped value.
        if (!Version.TryParse(release, out var parsed) || parsed.ToString(3) != release)
        {
            throw new ArgumentException("Expected a three-part release version.", nameof(release));
        }
        return Path.Combine(folder, release + ".seen");
    }

    /// <summary>Has this release's card been offered/acknowledged already?
    /// A missing, unreadable, or non-matching file counts as "not seen".</summary>
    internal bool HasSeen(string release)
    {
        // Receipt's ArgumentException is not caught, so a malformed release throws here. A missing
        // file or folder raises an IOException and returns false, and any content other than the
        // exact release string counts as not seen.
        try
        {
            return File.ReadAllText(Receipt(release)) == release;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Persists the receipt; returns false (after logging) on any failure.</summary>
    internal bool MarkSeen(string release)
    {
        // Validation happens outside the try, so a malformed release throws to the caller instead
        // of returning false.
        var path = Receipt(release);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(temp, release);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Never rethrown: losing this receipt only means the card is offered
            // again next launch (fail open).
            Infrastructure.Logging.ClsLog.Warn("What's New receipt could not be saved (" + ex.GetType().Name + ").");
            return false;
        }
        finally
        {
            // The temporary file is left only when writing or moving failed, and errors while
            // deleting it are ignored.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
