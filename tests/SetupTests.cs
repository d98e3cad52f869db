/*
 * Runs the built setup in a fresh Sandbox and checks installed files, the runtime named by /health
 * and its executable, the remembered source, and the error file left in the temp folder after a
 * failed run.
 */
using System.Diagnostics;

/// <summary>The setup program's jobs, run as a user runs it.</summary>
public class SetupTests
{
    [Fact]
    public void DesktopInstallStartsTheAppAndRemembersTheSource()
    {
        using var box = new Sandbox();
        string source = box.SourceFolder();

        Assert.Equal(0, box.Setup("--source", source));

        foreach (string file in new[] { "CodeNestia.exe", "CodeNestia.build", "app/yonet.py", "runtime/python.exe" })
            Assert.True(File.Exists(Path.Combine(box.Home, file)), file);
        // Executable resolves /proc/pid/exe, so the pid named by /health must belong to the
        // installed runtime, the same check Link makes.
        Assert.Equal(Path.Combine(box.Home, "runtime", "python.exe"), Sandbox.Executable(box.HealthPid()));
        Assert.Equal(source, File.ReadAllText(Path.Combine(box.Profile, "source.txt")));
    }

    [Fact]
    public void UpgradeStopsTheRunningCopyAndLeavesNoFolderBehind()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Setup());
        int old = box.HealthPid();

        Assert.Equal(0, box.Setup());

        // Running counts a zombie as stopped, so a copy that has exited but not been reaped still
        // passes.
        Assert.False(Sandbox.Running(old));
        Assert.NotEqual(old, box.HealthPid());
        // A single folder under Programs means the upgrade leaves no staging or backup folder
        // behind.
        Assert.Equal([box.Home], Directory.GetDirectories(box.Programs));
    }

    [Fact]
    public void LegacyInstallIsUpgradedInPlace()
    {
        using var box = new Sandbox();
        // With only the CodeNest.build and CodeNest.exe marker pair present, InstallRoot picks the
        // legacy folder, so the upgrade keeps that path.
        string legacy = Directory.CreateDirectory(Path.Combine(box.Programs, "CodeNest")).FullName;
        File.WriteAllText(Path.Combine(legacy, "CodeNest.build"), "1.0");
        File.WriteAllText(Path.Combine(legacy, "CodeNest.exe"), "");

        Assert.Equal(0, box.Setup());

        Assert.Equal([legacy], Directory.GetDirectories(box.Programs));
        Assert.True(File.Exists(Path.Combine(legacy, "CodeNestia.build")));
        Assert.False(File.Exists(Path.Combine(legacy, "CodeNest.exe")));
        // Profile takes the root's folder name, so the session file lives under
        // data/CodeNest/Desktop.
        Assert.StartsWith($"http://127.0.0.1:{box.Port}/#", File.ReadAllText(Path.Combine(box.Data, "CodeNest", "Desktop", "oturum.txt")));
        Assert.Equal(Path.Combine(legacy, "runtime", "python.exe"), Sandbox.Executable(box.HealthPid()));
    }

    [Fact]
    public void NewVersionThatCannotStartIsRolledBack()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Setup());
        // old.txt marks the previous install; killing its runtime and holding the port stops the
        // new version from starting.
        File.WriteAllText(Path.Combine(box.Home, "old.txt"), "");
        Sandbox.Kill(box.HealthPid());
        using var other = box.TakePort();

        Assert.Equal(1, box.Setup());

        Assert.Contains("CodeNestia başlatılamadı", File.ReadAllText(box.ErrorFile));
        Assert.True(File.Exists(Path.Combine(box.Home, "old.txt")));
        // The new version is kept in a CodeNestia.failed-* folder, while Home is the old install
        // again.
        string failed = Assert.Single(Directory.GetDirectories(box.Programs, "CodeNestia.failed-*"));
        Assert.True(File.Exists(Path.Combine(failed, "CodeNestia.build")));
        Assert.False(File.Exists(Path.Combine(failed, "old.txt")));
        Assert.Equal(2, Directory.GetDirectories(box.Programs).Length);
    }

    [Fact]
    public void RuntimeThatNeverBecomesReadyIsEnded()
    {
        using var box = new Sandbox();
        // A three-digit port fails Link's \d{4,5} pattern, so AwaitReady never succeeds; pgrep
        // exiting with 1 means no yonet.py process from Home remains.
        box.Port = 999; // listens, but the session address needs a port of 4 or 5 digits

        Assert.Equal(1, box.Setup());

        Assert.Contains("CodeNestia başlatılamadı", File.ReadAllText(box.ErrorFile));
        using var search = Process.Start("pgrep", ["-f", Path.Combine(box.Home, "app", "yonet.py")])!;
        search.WaitForExit();
        Assert.Equal(1, search.ExitCode);
    }

    [Fact]
    public void FolderThatHoldsNoInstallIsLeftAlone()
    {
        using var box = new Sandbox();
        // Home lacks the marker pair, so it holds no recognized install and must stay untouched.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(box.Home).FullName, "notes.txt"), "mine");

        Assert.Equal(1, box.Setup());

        Assert.Contains("Hedefte başka bir klasör var.", File.ReadAllText(box.ErrorFile));
        Assert.Equal([Path.Combine(box.Home, "notes.txt")], Directory.GetFileSystemEntries(box.Home));
        Assert.Equal([box.Home], Directory.GetDirectories(box.Programs));
    }

    [Fact]
    public void RunningCopyThatRefusesTheStopKeepsRunning()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Setup());
        int pid = box.HealthPid();
        // The fake token still passes Link, because the pid is real, but the stop request carries
        // a wrong X-Session, so Control throws its update message.
        File.WriteAllText(box.SessionFile, $"http://127.0.0.1:{box.Port}/#" + new string('a', 48));

        Assert.Equal(1, box.Setup());

        Assert.Contains("Güncelleme için açık Codex", File.ReadAllText(box.ErrorFile));
        Assert.Equal(pid, box.HealthPid());
        Assert.Equal([box.Home], Directory.GetDirectories(box.Programs));
    }

    [Fact]
    public void SourceAsTheLastArgumentIsAnError()
    {
        using var box = new Sandbox();

        // --source with no value after it makes setup read past the end of args, and nothing is
        // installed.
        Assert.Equal(1, box.Setup("--source"));

        Assert.Contains("IndexOutOfRangeException", File.ReadAllText(box.ErrorFile));
        Assert.False(Directory.Exists(box.Home));
    }
}
