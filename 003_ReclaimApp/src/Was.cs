namespace Reclaim.App;

/// <summary>One folder as a history snapshot saw it: its path hash, its allocated bytes and its path.</summary>
public sealed record Was(long Hash, long Allocated, string Path);
