using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Native;
using Reclaim.Indexer.Ntfs;
using Reclaim.Indexer.Usn;

namespace Reclaim.Indexer;

/// <summary>
/// Builds a volume's tree by listing its directories through the filesystem: the way in without the
/// privilege to read the MFT, or on a volume that is not NTFS. The root is node 5, as on NTFS, and every
/// other entry takes the next free node from the first user record on, so none passes for a metafile. A directory is marked settled once everything beneath it has been
/// listed, so a preview taken meanwhile can tell a finished roll-up from a partial one.
/// </summary>
public static class DirectoryWalker
{
    private const int RootNode = 5;
    private const int ErrorNoMoreFiles = 18;

    public static unsafe MftScanResult Scan(char drive, Action<long, long>? progress, Action<NodeStore>? storeReady,
        bool withFileIds)
    {
        var store = new NodeStore(NodeStore.NodeBlockSize);
        if (withFileIds) store.EnableFileIds();
        int writer = store.CreateWriter();
        store.SetIdentity(writer, RootNode, RootNode, ".", RecordFlags.InUse | RecordFlags.Directory, 0, 1);
        storeReady?.Invoke(store);

        int next = (int)MftReader.FirstUserRecord;
        long files = 0, directories = 0, overflow = 0, listed = 0, queued = 1;
        var incomplete = new HashSet<int>();
        var buffer = new byte[64 * 1024];
        // Depth first; each directory comes off the stack a second time once everything beneath it has.
        var stack = new Stack<(int Node, string Path, bool Listed)>();
        stack.Push((RootNode, $"\\\\?\\{drive}:\\", false));
        while (stack.TryPop(out var directory))
        {
            if (directory.Listed)
            {
                if (!incomplete.Contains(directory.Node)) store.MarkSettled(directory.Node);
                continue;
            }
            stack.Push(directory with { Listed = true });
            queued--;

            SafeFileHandle handle;
            try
            {
                handle = Win32.Open(directory.Path, Win32.FileListDirectory, Win32.BackupSemantics);
            }
            catch (Win32Exception) when (directory.Node != RootNode)
            {
                Partial(directory.Node);
                continue;
            }

            using (handle)
            fixed (byte* into = buffer)
            {
                while (Win32.GetFileInformationByHandleEx(handle, Win32.FileIdExtdDirectoryInfo, into, buffer.Length))
                {
                    // FILE_ID_EXTD_DIR_INFO entries, each giving the offset of the next (0 for the last).
                    for (int at = 0, step = -1; step != 0; at += step)
                    {
                        var entry = buffer.AsSpan(at);
                        step = BinaryPrimitives.ReadInt32LittleEndian(entry);
                        int nameLength = BinaryPrimitives.ReadInt32LittleEndian(entry[60..]);
                        var name = MemoryMarshal.Cast<byte, char>(entry.Slice(88, nameLength));
                        if (name is "." or "..") continue;
                        if (!store.Reach(next))
                        {
                            overflow++;
                            continue;
                        }

                        int node = next++;
                        var flags = FlagsOf(BinaryPrimitives.ReadUInt32LittleEndian(entry[56..]));
                        bool isDirectory = (flags & RecordFlags.Directory) != 0;
                        store.SetIdentity(writer, node, directory.Node, name, flags,
                            BinaryPrimitives.ReadInt64LittleEndian(entry[24..]), 1);
                        store.AddBytes(node, isDirectory ? 0 : BinaryPrimitives.ReadInt64LittleEndian(entry[40..]),
                            BinaryPrimitives.ReadInt64LittleEndian(entry[48..]));
                        store.SetFileId(node, new FileId128(BinaryPrimitives.ReadUInt64LittleEndian(entry[72..]),
                            BinaryPrimitives.ReadUInt64LittleEndian(entry[80..])));
                        if (!isDirectory)
                        {
                            files++;
                            continue;
                        }
                        directories++;
                        // Junctions and other reparse points are not followed, as the MFT does not follow them.
                        if ((flags & RecordFlags.ReparsePoint) != 0) continue;
                        stack.Push((node, directory.Path.TrimEnd('\\') + "\\" + new string(name), false));
                        queued++;
                    }
                }
                if (Marshal.GetLastPInvokeError() != ErrorNoMoreFiles)
                {
                    if (directory.Node == RootNode) throw Win32.Failure($"Listing {directory.Path}");
                    Partial(directory.Node);
                }
            }
            progress?.Invoke(++listed, listed + queued);
        }

        // A folder this walk could not list leaves it, and every folder above it, partial.
        void Partial(int node)
        {
            while (incomplete.Add(node) && node != RootNode) node = store.Parent(node);
        }

        return new MftScanResult
        {
            Store = store,
            DriveLetter = drive,
            RecordsTotal = store.Capacity,
            RecordsInUse = files + directories + 1,
            Files = files,
            Directories = directories,
            NextFreeNode = next,
            WalkOverflow = overflow,
            MftRuns = [],
            Storage = new StorageInfo(),
            Diagnostics = new ScanDiagnostics(),
        };
    }

    /// <summary>The node flags a file's attributes give.</summary>
    internal static RecordFlags FlagsOf(uint attributes)
        => RecordFlags.InUse | ((attributes & 0x10) != 0 ? RecordFlags.Directory : RecordFlags.None) | MftRecordParser.FlagsOf(attributes);
}
