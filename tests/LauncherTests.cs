/// <summary>The launcher's jobs, run from its installed folder.</summary>
public class LauncherTests
{
    [Fact]
    public void ReusesTheRunningCopyAndStartsOneForAStaleSession()
    {
        using var box = new Sandbox();
        string source = box.SourceFolder();
        Assert.Equal(0, box.Setup("--source", source));
        int first = box.HealthPid();
        string session = File.ReadAllText(box.SessionFile);

        // A live session passes Link's three checks (session text, /health reply and runtime
        // path), so Main reuses it, and the pid and session text stay unchanged.
        Assert.Equal(0, box.Launcher());
        Assert.Equal(first, box.HealthPid());
        Assert.Equal(session, File.ReadAllText(box.SessionFile));

        // After the kill, oturum.txt still holds the old address, but /health no longer answers,
        // so Link returns empty and Main starts a new runtime through Launch(false).
        Sandbox.Kill(first);
        Assert.Equal(0, box.Launcher());
        int second = box.HealthPid();
        Assert.NotEqual(first, second);
        Assert.NotEqual(session, File.ReadAllText(box.SessionFile));
        // /proc cmdline separates arguments with NUL bytes, so this checks that Launch passed the
        // folder saved in source.txt right after --source.
        Assert.Contains("--source\0" + source, File.ReadAllText($"/proc/{second}/cmdline"));
    }

    [Fact]
    public void ConversationIdIsCheckedBeforeAnythingStarts()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Setup());
        Sandbox.Kill(box.HealthPid());
        File.Delete(box.SessionFile);

        // Uppercase hex fails the \A…\z pattern, so Main throws before Link or Launch run and
        // returns 1.
        Assert.Equal(1, box.Launcher("--sohbet", "0123ABCD-0000-1111-2222-0123456789ab"));
        Assert.False(File.Exists(box.SessionFile));

        Assert.Equal(0, box.Launcher("--sohbet", "agy-0123abcd-0000-1111-2222-0123456789ab"));
        box.HealthPid();
    }

    [Fact]
    public void RuntimeThatCannotListenEndsTheRunQuickly()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Setup());
        Sandbox.Kill(box.HealthPid());
        using var other = box.TakePort();
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Holding the port keeps a new runtime from ever publishing a session, and the
        // under-ten-second bound relies on AwaitReady giving up early rather than running all 100
        // polls.
        Assert.Equal(1, box.Launcher());

        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), clock.Elapsed.ToString());
    }
}
