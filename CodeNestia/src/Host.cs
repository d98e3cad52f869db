/*
 * Locates the app either per user under LocalApplicationData\Programs or machine-wide under
 * Program Files, and prefers the current folder name unless only the legacy folder holds both
 * marker files. Main picks the mode by comparing its own folder with the machine-wide root and
 * checks an optional conversation id. It then either reuses a verified running session or starts
 * the bundled Python runtime and polls until that runtime publishes a session, and opens the
 * resulting address. As a service, OnStart launches the runtime with stdin redirected, and OnStop
 * asks it to stop through that pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class Host : ServiceBase
{
    internal const string NameId = "CodeNestia";
    internal const string LegacyId = "CodeNest";
    internal static string BasePath;
    Process child;
    /// <summary>
    /// Set before OnStop waits, so the Exited handler does not call Stop during a requested stop;
    /// volatile because Exited is raised on another thread.
    /// </summary>
    volatile bool stopping;

    static Host()
    {
        // The trailing backslash is trimmed so that BasePath can equal Root(true), which
        // Path.Combine builds without one.
        BasePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    }

    internal static string InstalledName(string home)
    {
        // Checks the current name before the legacy one and returns the first name whose .build
        // and .exe both exist; an empty result means neither name is installed in home.
        foreach (string name in new string[] { NameId, LegacyId })
            if (File.Exists(Path.Combine(home, name + ".build")) && File.Exists(Path.Combine(home, name + ".exe")))
                return name;
        return "";
    }

    internal static string InstallRoot(string parent)
    {
        string current = Path.Combine(parent, NameId);
        string legacy = Path.Combine(parent, LegacyId);
        // For example, if parent\CodeNest has the marker pair and parent\CodeNestia does not, the
        // legacy path is returned; otherwise, even when neither is installed, the current path is
        // returned.
        return InstalledName(current) == "" && InstalledName(legacy) != ""
            ? legacy : current;
    }

    internal static string Root(bool service)
    {
        string common = Environment.GetFolderPath(service
            ? Environment.SpecialFolder.ProgramFiles
            : Environment.SpecialFolder.LocalApplicationData);
        return InstallRoot(service ? common : Path.Combine(common, "Programs"));
    }

    internal static string Profile(bool service)
    {
        // Reuses the folder name from Root, so a legacy install keeps a legacy-named profile, such
        // as LocalApplicationData\CodeNest\Desktop.
        return Path.Combine(
            Environment.GetFolderPath(service
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData),
            Path.GetFileName(Root(service)),
            service ? "Service" : "Desktop");
    }

    internal static string Quote(string path) { return "\"" + path + "\""; }

    internal static string TextFile(string path)
    {
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    internal static string Link(bool service)
    {
        // A missing file yields an empty string, which fails the pattern below.
        string url = TextFile(Path.Combine(Profile(service), "oturum.txt"));
        // Only a 48-character random fragment is a session. A bare address
        // such as http://127.0.0.1:8765/ can never open a session and could
        // otherwise be mistaken for a ready application.
        if (!Regex.IsMatch(url, @"^http://127\.0\.0\.1:\d{4,5}/#[a-zA-Z0-9_-]{48}$"))
            return "";
        try
        {
            var uri = new Uri(url);
            // Only the origin is queried, so the session fragment is never sent.
            var request = (HttpWebRequest)WebRequest.Create(
                uri.GetLeftPart(UriPartial.Authority) + "/health");
            // No proxy keeps the loopback call direct, the short timeout suits repeated polling,
            // and refusing redirects keeps the answer coming from this port.
            request.Proxy = null;
            request.Timeout = 1800;
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            using (var identityReader = new StreamReader(response.GetResponseStream()))
            {
                string answer = identityReader.ReadToEnd();
                Match pid = Regex.Match(answer, @"""pid"":\s*([0-9]+)");
                // A port can be reused after a crash. Only this installation's
                // Python runtime may control this window session (the legacy
                // application name is accepted as well).
                if (!pid.Success ||
                    !Regex.IsMatch(answer, @"""application"":\s*""(CodeNestia|CodeNest)"""))
                    return "";
                // For example, an answer with pid 4120 opens process 4120 and compares its
                // executable with Root\runtime\python.exe, ignoring case; an unknown pid, denied
                // access or an overflowing number falls to the catch.
                using (var owner = Process.GetProcessById(int.Parse(pid.Groups[1].Value)))
                {
                    string expected = Path.Combine(Root(service), "runtime", "python.exe");
                    string actual = owner.MainModule.FileName;
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                        return "";
                }
            }
            return url;
        }
        catch (Exception) { }
        return "";
    }

    /// <summary>
    /// Posts to origin/api/action with the fragment, minus its '#', as X-Session; GetResponse
    /// throws WebException on error statuses too, and that becomes a plain Exception with a fixed
    /// message.
    /// </summary>
    internal static void Control(string url, string action)
    {
        Uri uri = new Uri(url);
        string origin = uri.GetLeftPart(UriPartial.Authority);
        var request = (HttpWebRequest)WebRequest.Create(origin + "/api/" + action);
        request.Method = "POST";
        request.Proxy = null;
        request.Timeout = 6000;
        request.AllowAutoRedirect = false;
        request.Headers["Origin"] = origin;
        request.Headers["X-Session"] = uri.Fragment.Substring(1);
        request.ContentType = "application/json";
        request.ContentLength = 2;
        using (Stream body = request.GetRequestStream()) body.Write(new byte[] { 123, 125 }, 0, 2);
        try { using (request.GetResponse()) { } }
        catch (WebException) { throw new Exception("Güncelleme için açık Codex veya proje işlemlerini tamamlayın."); }
    }

    internal static Process Launch(bool service)
    {
        string root = Root(service), profile = Profile(service);
        // -B stops Python writing bytecode and -X utf8 enables UTF-8 mode; --no-browser leaves
        // opening the browser to this launcher after verification.
        string arguments = "-B -X utf8 " + Quote(Path.Combine(root, "app", "yonet.py")) + " --no-browser --profile " + Quote(profile);
        if (service) arguments += " --service";
        else
        {
            string userSource = TextFile(Path.Combine(profile, "source.txt"));
            // Passed only if the folder exists; the trailing backslash is removed so that it
            // cannot escape the closing quote.
            if (userSource.Length > 0 && Directory.Exists(userSource))
                arguments += " --source " + Quote(Path.GetFullPath(userSource).TrimEnd('\\'));
        }
        var start = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"), arguments)
        {
            CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = root, RedirectStandardInput = service
        };
        return Process.Start(start);
    }

    internal static string AwaitReady(bool service, Process process)
    {
        // Up to 100 tries with a 120 ms pause, about 12 seconds plus request time; an exited
        // runtime ends the wait early, while a null process just polls.
        for (int index = 0; index < 100; index++)
        {
            string url = Link(service);
            if (url != "") return url;
            if (process != null && process.HasExited) break;
            System.Threading.Thread.Sleep(120);
        }
        throw new Exception("CodeNestia başlatılamadı. Port kullanımda olabilir. Günlük konumu " + Profile(service));
    }

    public Host()
    {
        // The service name follows the machine-wide folder name, current or legacy.
        ServiceName = Path.GetFileName(Root(true));
        CanStop = CanShutdown = true; AutoLog = false;
    }
    protected override void OnStart(string[] args)
    {
        stopping = false;
        child = Launch(true);
        try
        {
            AwaitReady(true, child);
            // If the runtime exits on its own, the service stops itself.
            child.Exited += delegate { if (!stopping) Stop(); };
            child.EnableRaisingEvents = true;
        }
        catch { OnStop(); throw; }
    }
    protected override void OnStop()
    {
        stopping = true;
        if (child != null && !child.HasExited)
        {
            // An IOException from an already closed pipe is ignored, and the runtime still gets 20
            // seconds to exit.
            try { child.StandardInput.WriteLine("stop"); child.StandardInput.Close(); }
            catch (IOException) { }
            if (!child.WaitForExit(20000)) throw new Exception("CodeNestia durdurulamadı.");
        }
    }
    protected override void OnShutdown() { OnStop(); }

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            bool service = string.Equals(BasePath, Root(true), StringComparison.OrdinalIgnoreCase);
            // Only with --service does control pass to ServiceBase.Run; without it, the
            // machine-wide copy acts as a launcher for the running service.
            if (service && Array.IndexOf(args, "--service") >= 0)
            {
                ServiceBase.Run(new Host());
                return 0;
            }
            // Validate the conversation id before any other work.
            int sohbetIndex = Array.IndexOf(args, "--sohbet");
            string thread = "";
            if (sohbetIndex >= 0)
            {
                // \A and \z reject a trailing newline that $ would allow; for example,
                // agy-0123abcd-0000-1111-2222-0123456789ab passes, but uppercase hex or a missing
                // value throws.
                if (sohbetIndex + 1 >= args.Length ||
                    !Regex.IsMatch(args[sohbetIndex + 1],
                        @"\A(?:agy-)?[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}\z"))
                    throw new Exception("Geçersiz sohbet kimliği.");
                thread = args[sohbetIndex + 1];
            }
            if (service && !new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator))
            {
                // The elevated copy receives only the validated id, and this instance returns 0
                // once it has been started.
                string elevated = thread == ""
                    ? ""
                    : "--sohbet " + thread;
                var admin = new ProcessStartInfo(Application.ExecutablePath, elevated)
                {
                    UseShellExecute = true, Verb = "runas"
                };
                Process.Start(admin);
                return 0;
            }

            string url = Link(service);
            if (url == "")
            {
                // In service mode the launcher never starts the runtime itself.
                if (service) throw new Exception("CodeNestia hizmetini Windows Hizmetler ekranından başlatın.");
                url = AwaitReady(false, Launch(false));
            }
            // The address ends in its fragment, so the id lands inside it: ...#<48
            // chars>&thread=<id>.
            if (thread != "") url = url + "&thread=" + thread;
            if (Array.IndexOf(args, "--no-browser") < 0)
            {
                var open = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(open);
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure becomes a message box titled with NameId and exit code 1.
            MessageBox.Show(ex.Message, NameId);
            return 1;
        }
    }
}
