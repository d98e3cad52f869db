/*
 * Finds the install and data folders for the per-user and service modes, starts the bundled Python
 * runtime with the app script, and treats a copy as running only when its session file, health
 * endpoint and process path all agree. Root and Profile are worked out again from disk on every
 * call, so Link, Launch and AwaitReady agree as long as the folders don't change. As a service,
 * Host launches the child in OnStart and waits until Link succeeds. After that, it stops the
 * service if the child exits on its own. OnStop asks the child to quit through standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;

internal class Host : ServiceBase {
    internal static string BasePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    internal const string NameId="CodeNestia", LegacyId="CodeNest";
    /// <summary>
    /// Returns the first id, new name before legacy, whose .build marker and .exe both exist in
    /// home; an empty string means home holds no recognized install.
    /// </summary>
    internal static string InstalledName(string home){ foreach(string n in new[]{NameId, LegacyId}) if(File.Exists(Path.Combine(home,n+".build"))&&File.Exists(Path.Combine(home,n+".exe"))) return n; return ""; }
    /// <summary>
    /// The legacy folder is chosen only when the new-named folder holds no install and the legacy
    /// one does. For example, if only CodeNest\CodeNest.build and CodeNest.exe exist, the CodeNest
    /// path is returned. A fresh machine always gets the new name.
    /// </summary>
    internal static string InstallRoot(string parent){ string a=Path.Combine(parent,NameId), b=Path.Combine(parent,LegacyId); return InstalledName(a)=="" && InstalledName(b)!="" ? b : a; }
    internal static string Root(bool service){ string l=Environment.GetFolderPath(service?Environment.SpecialFolder.ProgramFiles:Environment.SpecialFolder.LocalApplicationData); return InstallRoot(service?l:Path.Combine(l,"Programs")); }
    /// <summary>
    /// The data folder takes the chosen root's folder name, so a legacy install keeps its legacy
    /// data folder; service and desktop use separate Service and Desktop subfolders.
    /// </summary>
    internal static string Profile(bool service){ return Path.Combine(Environment.GetFolderPath(service?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),Path.GetFileName(Root(service)),service?"Service":"Desktop"); }
    internal static string Quote(string path){ return "\"" + path + "\""; }
    internal static string TextFile(string path){ return File.Exists(path)?File.ReadAllText(path).Trim():""; }
    internal static string Link(bool service){
        string value=TextFile(Path.Combine(Profile(service),"oturum.txt"));
        // The session text must be a loopback http URL with a 4–5 digit port and a 48-character
        // token in the fragment; anything else counts as no running copy.
        if(!Regex.IsMatch(value,@"^http://127\.0\.0\.1:\d{4,5}/#[a-zA-Z0-9_-]{48}$")) return "";
        try{
            Uri url=new Uri(value);
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url.GetLeftPart(UriPartial.Authority)+"/health");
            request.Proxy=null; request.Timeout=1800; request.AllowAutoRedirect=false;
            using(WebResponse response=request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream())){
                string json=reader.ReadToEnd(); Match pid=Regex.Match(json,@"""pid"":\s*([0-9]+)");
                if(!pid.Success || !Regex.IsMatch(json,@"""application"":\s*""(CodeNestia|CodeNest)""")) return "";
                // The pid from the health reply must belong to this install's runtime\python.exe,
                // so another program answering on that port is rejected. Any failure, such as a
                // timeout, an exited process or denied MainModule access, falls to the catch and
                // yields an empty string.
                using(Process p=Process.GetProcessById(int.Parse(pid.Groups[1].Value))) { string expected=Path.Combine(Root(service),"runtime","python.exe"); if(!string.Equals(p.MainModule.FileName,expected,StringComparison.OrdinalIgnoreCase)) return ""; }
            }
            return value;
        } catch(Exception){ return ""; }
    }
    internal static void Control(string url,string action){
        Uri session=new Uri(url); string origin=session.GetLeftPart(UriPartial.Authority);
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(origin+"/api/"+action);
        request.Method="POST"; request.Proxy=null; request.Timeout=6000; request.AllowAutoRedirect=false;
        // The fragment without its leading '#' is the session token sent in X-Session, and the
        // Origin header is set to the server's own origin.
        request.Headers["Origin"]=origin; request.Headers["X-Session"]=session.Fragment.Substring(1);
        request.ContentType="application/json"; request.ContentLength=2;
        using(Stream stream=request.GetRequestStream()) stream.Write(new byte[]{123,125},0,2);
        // Any WebException, including a non-success status, becomes the user-facing message, so
        // the caller aborts the update instead of moving folders under a running copy.
        try{ using(WebResponse response=request.GetResponse()){} }
        catch(WebException){ throw new Exception("Güncelleme için açık Codex veya proje işlemlerini tamamlayın."); }
    }
    internal static Process Launch(bool service){
        string home=Root(service), profile=Profile(service);
        string args="-B -X utf8 "+Quote(Path.Combine(home,"app","yonet.py"))+" --no-browser --profile "+Quote(profile);
        // Desktop mode passes the remembered source folder only if it still exists. Service mode
        // adds --service and redirects stdin so OnStop can send its stop command.
        if(service) args += " --service"; else { string source=TextFile(Path.Combine(profile,"source.txt")); if(source.Length>0 && Directory.Exists(source)) args += " --source " + Quote(Path.GetFullPath(source).TrimEnd('\\')); }
        return Process.Start(new ProcessStartInfo(Path.Combine(home,"runtime","python.exe"),args){CreateNoWindow=true,UseShellExecute=false,WorkingDirectory=home,RedirectStandardInput=service});
    }
    internal static string AwaitReady(bool service,Process process){
        // Polls Link up to 100 times with 120 ms pauses, about 12 seconds plus request time. It
        // gives up early once the launched process has exited. The process is null when the
        // service manager started the app.
        for(int attempt=0;attempt<100;attempt++){ string value=Link(service); if(value!="") return value; if(process!=null && process.HasExited) break; Thread.Sleep(120); }
        throw new Exception("CodeNestia başlatılamadı. Port kullanımda olabilir. Günlük konumu "+Profile(service));
    }
    /// <summary>
    /// The service name is the install folder's name, so it is CodeNestia, or CodeNest for a legacy
    /// install.
    /// </summary>
    public Host(){ ServiceName=Path.GetFileName(Root(true)); CanStop=true; CanShutdown=true; AutoLog=false; }
    /// <summary>
    /// The Exited handler is attached only after readiness, and the stopping flag keeps a
    /// deliberate stop from calling Stop again. If startup fails, OnStop ends the child before the
    /// exception propagates, so the service reports a failed start.
    /// </summary>
    protected override void OnStart(string[] args){ stopping=false; child=Launch(true); try{ AwaitReady(true,child); child.Exited += delegate { if(!stopping) Stop(); }; child.EnableRaisingEvents=true; } catch{ OnStop(); throw; } }
    /// <summary>
    /// Sends "stop" and closes stdin, ignoring an IOException if the pipe is already gone. It then
    /// waits up to 20 seconds for the child to exit.
    /// </summary>
    protected override void OnStop(){ stopping=true; if(child!=null && !child.HasExited){ try{ child.StandardInput.WriteLine("stop"); child.StandardInput.Close(); }catch(IOException){} if(!child.WaitForExit(20000)) throw new Exception("CodeNestia durdurulamadı."); } }
    protected override void OnShutdown(){ OnStop(); }
    /// <summary>
    /// stopping is volatile because the Exited handler runs on a pool thread while OnStop sets the
    /// flag on the service thread.
    /// </summary>
    private Process child; private volatile bool stopping;
}
