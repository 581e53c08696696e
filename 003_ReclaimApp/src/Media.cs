using System.Numerics;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Reclaim.App;

/// <summary>Photos and videos that look alike. A photo is looked at as a 64-bit difference hash of
/// its picture, 9 by 8 pixels of grey, so a resized or re-saved copy still matches; a video by its
/// length and frame size.</summary>
public static class Media
{
    public static readonly string[] Photo = [".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp", ".gif", ".tif", ".tiff"];
    public static readonly string[] Video = [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv"];

    /// <summary>What a file looks like; <see cref="Ok"/> is false when it could not be read.</summary>
    public sealed record Look(bool Ok, string Path, long Bytes, bool IsVideo, TimeSpan Duration, int Width, int Height, ulong Hash);

    /// <summary>Photos this many bits apart or fewer look alike.</summary>
    const int Near = 4;

    public static async Task<Look> LookAsync(string path, long bytes, bool isVideo)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            if (isVideo)
            {
                var video = await file.Properties.GetVideoPropertiesAsync();
                return new(true, path, bytes, true, video.Duration, (int)video.Width, (int)video.Height, 0);
            }
            using var stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                new BitmapTransform { ScaledWidth = 9, ScaledHeight = 8, InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            return new(true, path, bytes, false, TimeSpan.Zero, (int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight,
                Hash(pixels.DetachPixelData()));
        }
        catch (Exception e)
        {
            App.Note($"Media: could not look at {path}: {e.GetType().Name}");
            return new(false, path, bytes, isVideo, TimeSpan.Zero, 0, 0, 0);
        }
    }

    /// <summary>The difference hash of a 9 by 8 BGRA picture: one bit a pixel, set where it is
    /// brighter than the pixel to its right.</summary>
    public static ulong Hash(byte[] bgra)
    {
        ulong hash = 0;
        int Grey(int x, int y) { int i = (y * 9 + x) * 4; return bgra[i] * 114 + bgra[i + 1] * 587 + bgra[i + 2] * 299; }
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                hash = hash << 1 | (Grey(x, y) > Grey(x + 1, y) ? 1UL : 0);
        return hash;
    }

    /// <summary>The sets of two or more that look alike, largest first within each set, so the first
    /// is the one to keep; files that could not be read are left out.</summary>
    public static List<List<Look>> Group(List<Look> looks)
    {
        var sets = new List<List<Look>>();
        foreach (var look in looks.Where(l => l.Ok).OrderByDescending(l => (long)l.Width * l.Height).ThenByDescending(l => l.Bytes))
        {
            var set = sets.FirstOrDefault(s => Alike(s[0], look));
            if (set is null) sets.Add([look]);
            else set.Add(look);
        }
        return sets.Where(s => s.Count > 1).ToList();
    }

    static bool Alike(Look a, Look b) => a.IsVideo == b.IsVideo && (a.IsVideo
        ? a.Width == b.Width && a.Height == b.Height && Math.Abs((a.Duration - b.Duration).TotalSeconds) <= 1
        : BitOperations.PopCount(a.Hash ^ b.Hash) <= Near && Math.Abs((double)a.Width / Math.Max(a.Height, 1) - (double)b.Width / Math.Max(b.Height, 1)) < 0.05);
}
