using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace PelreVio;

/// <summary>
/// Disk-backed image cache. Covers, icons and avatars are stored once under the
/// launcher's local data (keyed by a hash of the URL) and decoded straight to
/// memory afterwards, so reopening a page never re-downloads pixels the launcher
/// has already seen. An optional decode width keeps large grids cheap.
/// </summary>
public static class ImageCache
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelreVio", "cache");

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // Single-flight: concurrent callers for the same url share one task instead of downloading twice.
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> mem = new();

    public static string FileFor(string url)
    {
        string ext = Path.GetExtension(new Uri(url).AbsolutePath);
        // Only the URL path is used, without the query. An extension of 2 to 5 characters such as
        // ".png" or ".webp" is kept, and anything else becomes ".img".
        if (ext.Length < 2 || ext.Length > 5) ext = ".img";
        string hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        return Path.Combine(Dir, hash + ext);
    }

    public static Task<BitmapSource?> Get(string url, int decodeWidth = 0)
    {
        if (string.IsNullOrEmpty(url)) return Task.FromResult<BitmapSource?>(null);
        // The width is part of the key, so one URL at widths 0 and 200 gets two decoded bitmaps
        // that share one file on disk.
        string key = url + "|" + decodeWidth;
        var t = mem.GetOrAdd(key, _ => Task.Run(() => Load(url, decodeWidth)));
        // Do not remember a failure forever: drop it so the next visit retries.
        t.ContinueWith(r => { if (r.Result is null) mem.TryRemove(key, out _); }, TaskScheduler.Default);
        return t;
    }

    private static async Task<BitmapSource?> Load(string url, int decodeWidth)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string file = FileFor(url);
            // A file under the final name is always complete, because writes land in a temporary
            // file that is then moved into place.
            if (!File.Exists(file))
            {
                byte[] bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
                string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";  // one per call: two widths of one picture can load at once
                await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
                try { File.Move(tmp, file, overwrite: true); }
                catch (IOException) when (File.Exists(file)) { File.Delete(tmp); } // the other width already put the same picture there and is reading it
            }
            // Shared read lets another width decode the same file at the same time.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;  // single decode, stream freed at once
            bi.StreamSource = fs;
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            bi.EndInit();
            bi.Freeze(); // usable from any thread
            return bi;
        }
        catch { return null; }
    }

    public static long SizeOnDisk()
    {
        try { return new DirectoryInfo(Dir).EnumerateFiles().Sum(f => f.Length); }
        catch { return 0; }
    }

    public static void Clear()
    {
        // Entries that are already loading still finish and return their bitmaps.
        mem.Clear();
        try
        {
            // A file that cannot be deleted is skipped so the rest are still removed.
            foreach (var f in Directory.EnumerateFiles(Dir)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}
