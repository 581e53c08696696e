using Microsoft.VisualBasic.FileIO;

namespace Reclaim.App;

/// <summary>How a delete went; the message is "" when the shell declined without a reason.</summary>
public sealed record DeleteOutcome(bool Succeeded, string Message);

/// <summary>Deleting through the Windows shell, to the Recycle Bin or for good.</summary>
public static class Deletion
{
    public static DeleteOutcome Delete(string path, bool permanent)
    {
        var recycle = permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin;
        try
        {
            if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, recycle);
            else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, recycle);
            return new(true, "");
        }
        catch (OperationCanceledException) { return new(false, ""); }
        catch (Exception e) { return new(false, e.Message); }
    }
}
