using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One user's machine: its own data and temp folders behind stubs/winfs, its own application
/// port. It runs the built setup and launcher under Mono as a user does, without a display, and
/// ends the application processes and the mount it started.
/// </summary>
sealed class Sandbox : IDisposable
{
    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public readonly string Folder = Directory.CreateTempSubdirectory("codenestia-").FullName;
    public int Port = FreePort();
    public string Data => Path.Combine(Folder, "data");
    public string Programs => Path.Combine(Data, "Programs");
    public string Home => Path.Combine(Programs, "CodeNestia");
    public string Profile => Path.Combine(Data, "CodeNestia", "Desktop");
    public string SessionFile => Path.Combine(Profile, "oturum.txt");
    string Temp => Path.Combine(Folder, "tmp");
    public string ErrorFile => Path.Combine(Temp, "CodeNestia-setup-error.txt");

    public Sandbox() { Directory.CreateDirectory(Temp); }

    public int Setup(params string[] args) =>
        Run(Path.Combine(Repo, "CodeNestiaSetup", "bin", "Debug", "net48", "CodeNestiaSetup.exe"), ["--desktop", "--quiet", .. args]);

    public int Launcher(params string[] args) => Run(Path.Combine(Home, "CodeNestia.exe"), ["--no-browser", .. args]);

    /// <summary>A folder that holds yonet.py, as --source asks.</summary>
    public string SourceFolder()
    {
        string source = Directory.CreateDirectory(Path.Combine(Folder, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "yonet.py"), "");
        return source;
    }

    int Run(string program, string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Repo, "stubs", "winfs")) { UseShellExecute = false };
        foreach (string arg in (string[])["mono", program, .. args]) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = Data;
        start.Environment["TMPDIR"] = Temp;
        start.Environment["CODENESTIA_PORT"] = Port.ToString();
        start.Environment.Remove("DISPLAY");
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(90000)) { process.Kill(true); throw new TimeoutException(program); }
        return process.ExitCode;
    }

    /// <summary>The pid that the application on this port names in /health.</summary>
    public int HealthPid()
    {
        using var client = new HttpClient();
        string answer = client.GetStringAsync($"http://127.0.0.1:{Port}/health").Result;
        Assert.Contains("\"application\": \"CodeNestia\"", answer);
        return int.Parse(Regex.Match(answer, @"""pid"": (\d+)").Groups[1].Value);
    }

    public static string? Executable(int pid) => new FileInfo($"/proc/{pid}/exe").ResolveLinkTarget(false)?.FullName;

    public static bool Running(int pid) =>
        File.Exists($"/proc/{pid}/stat") && File.ReadAllText($"/proc/{pid}/stat").Split(')')[^1].Trim()[0] != 'Z';

    public static void Kill(int pid)
    {
        Process.GetProcessById(pid).Kill();
        for (int i = 0; i < 100 && Running(pid); i++) Thread.Sleep(50);
    }

    /// <summary>Another program holding the application's port.</summary>
    public TcpListener TakePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        // The application's own connections may still wait out TIME_WAIT on the port.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        return listener;
    }

    public void Dispose()
    {
        Process.Start("pkill", ["-KILL", "-f", Folder])!.WaitForExit();
        Thread.Sleep(200);
        Process.Start("fusermount", ["-u", "-z", Data])!.WaitForExit();
        Directory.Delete(Folder, true);
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindRepo(string folder) =>
        File.Exists(Path.Combine(folder, "CodeNestia.slnx")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
