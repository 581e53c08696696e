/*
 * Gathers the processor, memory, operating-system and runtime facts used to size a scan. Collect
 * fills one MEMORYSTATUSEX on the stack for the memory figures and calls CountCores, which sizes,
 * fills and then walks a buffer of processor-core entries. Environment and RuntimeInformation
 * supply the rest. A failed Windows call throws a Win32Exception through Win32.Failure instead of
 * leaving a field at zero.
 */
using System.Buffers.Binary;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Reclaim.Indexer.Native;

/// <summary>Facts about this machine that bear on how hard to push a scan.</summary>
public sealed class MachineInfo
{
    /// <summary>
    /// Relation 0 asks for one entry per physical core rather than one per logical processor.
    /// </summary>
    private const int RelationProcessorCore = 0;
    private const int ErrorInsufficientBuffer = 122;

    public int PhysicalCores { get; init; }
    public int LogicalCores { get; init; }
    public long TotalMemoryBytes { get; init; }
    public long AvailableMemoryBytes { get; init; }

    /// <summary>How much more may be committed before the commit limit.</summary>
    public long CommitAvailableBytes { get; init; }
    public string MachineName { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
    public string Processor { get; init; } = "";
    public string Runtime { get; init; } = "";
    public bool ServerGc { get; init; }

    public static unsafe MachineInfo Collect()
    {
        // MEMORYSTATUSEX: length, load, then total and available physical memory, commit limit and
        // commit available.
        var memory = stackalloc ulong[8];
        *(uint*)memory = 64;
        // The call reads the structure's size from the first four bytes, set just above to 64, the
        // eight ulongs' length.
        if (!Win32.GlobalMemoryStatusEx(memory)) throw Win32.Failure("Reading the memory status");

        return new MachineInfo
        {
            PhysicalCores = CountCores(),
            LogicalCores = Environment.ProcessorCount,
            TotalMemoryBytes = (long)memory[1],
            AvailableMemoryBytes = (long)memory[2],
            CommitAvailableBytes = (long)memory[4],
            MachineName = Environment.MachineName,
            OperatingSystem = RuntimeInformation.OSDescription,
            Processor = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                ?? RuntimeInformation.ProcessArchitecture.ToString(),
            Runtime = RuntimeInformation.FrameworkDescription,
            ServerGc = GCSettings.IsServerGC,
        };
    }

    /// <summary>One SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX entry per physical core.</summary>
    private static unsafe int CountCores()
    {
        int length = 0;
        // The first call has no buffer and serves only to learn the needed length, so success or
        // any error other than an insufficient buffer means no length was learned.
        if (Win32.GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref length)
            || Marshal.GetLastPInvokeError() != ErrorInsufficientBuffer)
            throw Win32.Failure("Listing the processor cores");
        var buffer = new byte[length];
        fixed (byte* into = buffer)
        {
            if (!Win32.GetLogicalProcessorInformationEx(RelationProcessorCore, into, ref length))
                throw Win32.Failure("Listing the processor cores");
        }
        // The walk steps by each entry's own size: four 48-byte entries in 192 bytes count 4. A
        // size that is not positive stops it, since stepping by it would not advance.
        int cores = 0;
        // Each entry gives its own size at offset 4.
        for (int at = 0, size; at + 8 <= length; at += size, cores++)
            if ((size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(at + 4))) <= 0) break;
        // A buffer with no whole entry still reports one core.
        return Math.Max(cores, 1);
    }
}
