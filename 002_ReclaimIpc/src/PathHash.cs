namespace Reclaim.Ipc;

/// <summary>
/// The path fingerprint compared before destroying: a case-insensitive 64-bit FNV-1a hash.
/// </summary>
public static class PathHash
{
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    public static long Of(string path)
    {
        var hash = Offset;

        // NTFS paths end in "\" where POSIX ones end in "/", and a requested path can carry
        // either. Trailing separators never distinguish two folders, and counting them would
        // make the destroy verification reject a correctly-entered path for no reason.
        int length = path.Length;

        while(length > 0 && (path[length - 1] is '\\' or '/'))
            length--;

        for(var i = 0; i < length; i++)
        {
            var c = path[i];

            // ASCII upper case is lowered by hand, without depending on culture.
            if(c is >= 'A' and <= 'Z')
                c = (char)(c + 32);

            // An ASCII char is its own single UTF-8 byte, so this path hashes exactly what the
            // UTF-8 path below would.
            if(c < 128)
            {
                hash = (hash ^ c) * Prime;
                continue;
            }

            // Non-ASCII characters are lowered with invariant casing and hashed as UTF-8; a
            // surrogate pair is taken whole, as one character.
            foreach(var b in System.Text.Encoding.UTF8.GetBytes(char.IsSurrogatePair(path, i)
                ? path.Substring(i++, 2).ToLowerInvariant() : char.ToLowerInvariant(c).ToString()))
                hash = (hash ^ b) * Prime;
        }

        // Reinterprets the unsigned bits, so the fingerprint may be negative.
        return (long)hash;
    }
}
