using System.Security.Cryptography;
using System.Text;

namespace Reclaim.App;

/// <summary>Telemetry's machine id, in a file of its own so that the command-line tool compiles it too.</summary>
public static partial class Telemetry
{
    /// <summary>This PC's id: Windows' own machine GUID, hashed so the GUID itself never travels;
    /// null when it cannot be read.</summary>
    public static string? MachineId()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string { Length: > 0 } guid) return null;
            return "m-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(guid.ToLowerInvariant())))[..32];
        }
        catch (Exception) { return null; }
    }
}
