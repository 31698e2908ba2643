using System.Text.RegularExpressions;

namespace CyveRio.Launcher.Services;

/// <summary>
/// The pictures the news feed points at, kept between launcher runs.
///
/// A picture is looked up by the last segment of its address, an id of 16 to 64 lowercase
/// hexadecimal characters. Only ids this launcher's own feed has announced are fetched or
/// removed, so the folder cannot grow without limit and the address taken off the wire is
/// never what gets opened as a path.
///
/// What is kept is the file the server sent, as it was sent.
/// </summary>
public sealed partial class NewsPictureCache
{
    /// <summary>
    /// The most the folder may hold, counted over the kept pictures.
    /// </summary>
    public const long MaxTotalBytes = 96 * 1024 * 1024;
    public const string FolderName = "news-images";

    /// <summary>
    /// Ordinal LastIndexOf takes the id after the last occurrence, so a prefix before it does not
    /// matter.
    /// </summary>
    private const string PicturePath = "/v1/news/images/";
    /// <summary>
    /// Temp files end in .tmp so StoredBytes can skip them and Retain removes any left over.
    /// </summary>
    private const string TempSuffix = ".tmp";

    private readonly ILauncherLog log;
    private readonly long maxTotalBytes;

    /// <summary>
    /// Set once an unusable folder has been logged, so the warning is written only once.
    /// </summary>
    private int _refusedLogged;

    public NewsPictureCache(string directory, ILauncherLog log, long maxTotalBytes = MaxTotalBytes)
    {
        this.log = log;
        this.maxTotalBytes = maxTotalBytes;
        Directory = directory;
    }

    /// <summary>The directory the pictures are kept in, beside the settings.</summary>
    public static string DefaultDirectory => Path.Combine(Product.DataDirectory, FolderName);
    public string Directory { get; }

    /// <summary>
    /// The id of a picture for one of its addresses. <c>null</c> for anything that is not a
    /// news picture address; an address with a query string or fragment is refused outright.
    /// </summary>
    public static string? IdOf(Uri url)
    {
        // Any query or fragment makes the same picture look like another address, so it is refused
        // outright.
        if (!url.IsAbsoluteUri || url.Query.Length > 0 || url.Fragment.Length > 0)
            return null;

        var path = url.AbsolutePath;
        var at = path.LastIndexOf(PicturePath, StringComparison.Ordinal);
        if (at < 0)
            return null;

        var id = path[(at + PicturePath.Length)..];
        // The pattern allows only lowercase hex, so the id can never hold a separator or "..", and
        // is safe to use as a file name.
        return IdPattern().IsMatch(id) ? id : null;
    }

    /// <summary>The kept bytes, or <c>null</c> if there are none. A file bigger than the image
    /// limit is one this cache did not write and is thrown away rather than decoded.</summary>
    public byte[]? Read(string id, int maxBytes)
    {
        // The id is checked again here because callers may pass one not produced by IdOf.
        if (!IdPattern().IsMatch(id) || !FolderUsable(create: false))
            return null;

        var path = PathOf(id);
        try
        {
            // A link in the folder is removed rather than followed — written through one, the
            // bytes would end up wherever the link points, outside any quota.
            var file = new FileInfo(path);
            // Checked before Exists, since Exists would follow the link to its target.
            if (file.LinkTarget is not null)
            {
                log.Warn($"News picture cache: {Path.GetFileName(path)} is a link, removed");
                TryDeleteLink(path);
                return null;
            }
            if (!file.Exists)
                return null;
            // An empty file or one over the limit is deleted so it is not tried again on every
            // run.
            if (file.Length == 0 || file.Length > maxBytes)
            {
                File.Delete(path);
                return null;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The array is sized from the open stream, so a file changed after the check cannot
            // overrun it.
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn($"News picture cache: {Path.GetFileName(path)} couldn't be read", ex);
            return null;
        }
    }

    public void Store(string id, byte[] bytes)
    {
        if (!IdPattern().IsMatch(id) || bytes.Length == 0 || !FolderUsable(create: true))
            return;

        var path = PathOf(id);
        // The GUID keeps two writers of the same id from sharing a temp file; FileMode.CreateNew
        // fails rather than overwrite one.
        var temp = Path.Combine(Directory, $"{id}.{Guid.NewGuid():N}{TempSuffix}");
        try
        {
            // The quota counts what is on disk, not what was fetched in this run.
            if (StoredBytes(except: id) + bytes.Length > maxTotalBytes)
            {
                log.Info($"News picture cache: {id} not kept, the cache would pass {maxTotalBytes / (1024 * 1024)} MB");
                return;
            }

            // Written under a name nothing reads, then swapped in with one rename: a launcher
            // killed in between leaves the previous file or none at all.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flushed to disk before the rename, so the swapped-in file is never a partly
                // written one.
                stream.Flush(flushToDisk: true);
            }
            // The rename with overwrite replaces any earlier copy in one step.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn($"News picture cache: {id} couldn't be kept", ex);
            // Whatever half-written temp file is there is removed; the kept picture stays as it
            // was.
            TryDelete(temp);
        }
    }

    /// <summary>After a decode of the kept bytes showed they are not an image.</summary>
    public void Forget(string id)
    {
        if (IdPattern().IsMatch(id) && FolderUsable(create: false))
            TryDelete(PathOf(id));
    }

    /// <summary>Drops the files the feed no longer mentions, plus links and any other file in
    /// the folder that is not a kept picture.</summary>
    public void Retain(IReadOnlyCollection<string> ids)
    {
        if (!FolderUsable(create: false))
            return;

        // Ids that fail the pattern cannot name a kept file, so they are left out of the keep set.
        var keep = new HashSet<string>(ids.Where(id => IdPattern().IsMatch(id)),
                                       StringComparer.Ordinal);
        try
        {
            foreach (var entry in new DirectoryInfo(Directory).EnumerateFileSystemInfos())
            {
                // Subfolders that are not links are left alone.
                var link = entry.LinkTarget is not null;
                // Plain subfolders are skipped; only files and links are candidates for removal.
                if (entry is not FileInfo && !link)
                    continue;
                // A link is removed even when its name is a wanted id.
                if (!link && keep.Contains(entry.Name))
                    continue;

                // What a link points at is somebody else's: only the link goes.
                if (link)
                    TryDeleteLink(entry.FullName);
                else
                    TryDelete(entry.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn("News picture cache: couldn't tidy it", ex);
        }
    }

    /// <summary>
    /// Call only with an id that matched IdPattern, so the path stays inside the folder.
    /// </summary>
    private string PathOf(string id) => Path.Combine(Directory, id);

    /// <summary>
    /// Whether the folder is one of the launcher's own — not a link, and not a file standing
    /// where a folder should be. Checked on every access.
    /// </summary>
    private bool FolderUsable(bool create)
    {
        try
        {
            var info = new DirectoryInfo(Directory);

            // A link or a file where the folder should be belongs to something else: nothing
            // is read from or written through it.
            if (info.LinkTarget is not null || File.Exists(Directory))
                return Refuse(info.LinkTarget is not null ? "is a link" : "is a file");

            if (info.Exists)
                return true;
            // Readers never create the folder; only Store does.
            if (!create)
                return false;

            System.IO.Directory.CreateDirectory(Directory);

            // Checked again after creating it, in case a link took its place meanwhile.
            info.Refresh();
            // A link swapped in between creation and this check is refused rather than used.
            if (info.LinkTarget is not null)
                return Refuse("is a link");
            return info.Exists;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn("News picture cache: its folder can't be used", ex);
            return false;
        }
    }

    /// <summary>The one remark for a folder that cannot be used as one — in the log and not
    /// per picture.</summary>
    private bool Refuse(string why)
    {
        if (Interlocked.Exchange(ref _refusedLogged, 1) == 0)
        {
            log.Warn($"News picture cache: {Directory} {why}; pictures are fetched every time");
        }
        return false;
    }

    /// <summary>
    /// What the kept pictures take on disk. Links, temporary files and the file about to be
    /// replaced are not counted.
    /// </summary>
    private long StoredBytes(string? except)
    {
        long total = 0;
        // Walks the folder on every Store; the quota reflects the disk, not memory.
        foreach (var file in new DirectoryInfo(Directory).EnumerateFiles())
        {
            // The entry being replaced is left out, so rewriting a picture is measured by its new
            // size only.
            if (file.LinkTarget is not null || file.Name == except
                || file.Name.EndsWith(TempSuffix, StringComparison.Ordinal))
                continue;
            total += file.Length;
        }
        return total;
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still open elsewhere stays on disk; the next tidy removes it.
            log.Warn($"News picture cache: {Path.GetFileName(path)} couldn't be removed", ex);
        }
    }

    private void TryDeleteLink(string path)
    {
        try
        {
            // File.Delete removes a link itself, not what it points at. What it points at is
            // somebody else's and is never removed.
            try
            {
                File.Delete(path);
            }
            catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows())
            {
                // A link to a directory on Windows; Directory.Delete below removes the link.
            }
            // If File.Delete left the link in place, it is a directory link; Directory.Delete
            // without recursion removes the link only.
            if (new FileInfo(path).LinkTarget is not null)
                System.IO.Directory.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn($"News picture cache: {Path.GetFileName(path)} couldn't be removed", ex);
        }
    }

    /// <summary>
    /// \A and \z anchor the whole string; $ would also accept a trailing newline.
    /// </summary>
    [GeneratedRegex("\\A[0-9a-f]{16,64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
