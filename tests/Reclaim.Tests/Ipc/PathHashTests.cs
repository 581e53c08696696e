using Reclaim.Ipc;

namespace Reclaim.Tests.Ipc;

public class PathHashTests
{
    [Fact]
    public void Case_and_trailing_separators_do_not_change_the_hash()
    {
        Assert.Equal(PathHash.Of(@"C:\Users\Ana\Vidéos"), PathHash.Of(@"c:\users\ANA\VIDÉOS\"));
        Assert.Equal(PathHash.Of("C:/Data"), PathHash.Of("c:/data//"));
        Assert.NotEqual(PathHash.Of(@"C:\Data"), PathHash.Of(@"C:\Dat"));
    }

    [Fact]
    public void The_hash_is_stable_FNV_1a()
    {
        // The window keeps these hashes on disk, so the algorithm may never drift: 64-bit FNV-1a of "a".
        Assert.Equal(unchecked((long)0xaf63dc4c8601ec8cUL), PathHash.Of("A"));
        Assert.Equal(unchecked((long)14695981039346656037UL), PathHash.Of(@"\"));
    }
}
