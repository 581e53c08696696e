using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.App;

/// <summary>Frees the space of duplicate copies by making each one a hard link to the copy kept: the
/// paths all stay, and the data is on the disk once.</summary>
public static class Linking
{
    /// <summary>What linking a set did; <see cref="Refused"/> names each copy left as it was, and why.</summary>
    public sealed record Outcome(int Linked, int AlreadyLinked, long Freed, List<string> Refused);

    public static Outcome LinkCopies(DuplicateSet set)
    {
        int linked = 0, already = 0;
        long freed = 0;
        var refused = new List<string>();
        var keep = set.Keep.Path;
        foreach (var copy in set.Extra.Select(c => c.Path))
        {
            try
            {
                if (!string.Equals(Path.GetPathRoot(copy), Path.GetPathRoot(keep), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("it is on another volume");
                if (SameFile(keep, copy)) { already++; continue; }
                var size = new FileInfo(copy).Length;
                if (!SameContent(keep, copy)) throw new IOException("it is no longer the same as " + keep);

                // The link is made beside the copy first, so the copy is only replaced by a link that exists.
                var link = copy + ".reclaim-link";
                if (!CreateHardLink(link, keep, 0)) throw new Win32Exception(Marshal.GetLastPInvokeError());
                try { File.Move(link, copy, overwrite: true); }
                catch { File.Delete(link); throw; }
                linked++;
                freed += size;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
            {
                refused.Add(copy + " — " + e.Message);
            }
        }
        return new(linked, already, freed, refused);
    }

    static bool SameContent(string a, string b)
    {
        using var one = File.OpenRead(a);
        using var two = File.OpenRead(b);
        if (one.Length != two.Length) return false;
        var x = new byte[1 << 16];
        var y = new byte[1 << 16];
        int n;
        while ((n = one.ReadAtLeast(x, x.Length, throwOnEndOfStream: false)) > 0)
            if (two.ReadAtLeast(y, n, throwOnEndOfStream: false) != n || !x.AsSpan(0, n).SequenceEqual(y.AsSpan(0, n))) return false;
        return true;
    }

    /// <summary>Whether two paths are links to one file: same volume serial and file index.</summary>
    static bool SameFile(string a, string b) => Identity(a) == Identity(b);

    static (uint, uint, uint) Identity(string path)
    {
        using SafeFileHandle handle = File.OpenHandle(path);
        if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return (info.VolumeSerialNumber, info.FileIndexHigh, info.FileIndexLow);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct FileInformation
    {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint VolumeSerialNumber, SizeHigh, SizeLow, Links, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateHardLink(string link, string existing, nint security);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
}
