/*
 * Builds a bare remote and a clone with the git command line. It then moves the clone through
 * pushed, unpushed, pushed with packed refs, and stashed, and checks what Git.IsPushed and
 * Git.Inspect report for its .git folder at each step.
 */
using System.Diagnostics;
using Reclaim.Ipc;

namespace Reclaim.Tests.Ipc;

public sealed class GitTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("reclaim-git-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void Run(string workDir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        // Each call sets the identity and the default branch itself. Commits and the branch name
        // main therefore do not depend on the machine's git configuration.
        foreach (var a in (string[])["-c", "user.name=t", "-c", "user.email=t@t", "-c", "init.defaultBranch=main", .. args])
            start.ArgumentList.Add(a);
        using var git = Process.Start(start)!;
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        Assert.True(git.ExitCode == 0, error);
    }

    [Fact]
    public void Pushed_only_when_every_branch_is_on_a_remote_and_nothing_is_stashed()
    {
        var remote = Path.Combine(_root, "remote.git");
        var work = Path.Combine(_root, "work");
        var gitDir = Path.Combine(work, ".git");
        Run(_root, "init", "--bare", remote);
        Run(_root, "clone", remote, work);
        File.WriteAllText(Path.Combine(work, "a.txt"), "one");
        Run(work, "add", "a.txt");
        Run(work, "commit", "-m", "one");
        Run(work, "push", "origin", "main");
        Assert.True(Git.IsPushed(gitDir));

        File.WriteAllText(Path.Combine(work, "a.txt"), "two");
        Run(work, "commit", "-am", "two");
        Assert.Equal(["main"], Git.Inspect(gitDir).Unpushed);
        Assert.False(Git.IsPushed(gitDir));

        Run(work, "push", "origin", "main");
        // pack-refs moves the branch refs into the packed-refs file, so IsPushed must still find
        // them there.
        Run(work, "pack-refs", "--all");
        Assert.True(Git.IsPushed(gitDir));

        File.WriteAllText(Path.Combine(work, "a.txt"), "three");
        Run(work, "stash");
        Assert.True(Git.Inspect(gitDir).Stash);
        Assert.False(Git.IsPushed(gitDir));

        // A folder that does not exist is reported as not pushed.
        Assert.False(Git.IsPushed(Path.Combine(_root, "nothing-here")));
    }
}
