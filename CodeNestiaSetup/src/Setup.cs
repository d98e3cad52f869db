/*
 * Installs from the payload.zip resource. Main picks desktop or service mode, elevates for service
 * mode and serializes runs with a named mutex before calling Install. Install extracts into a
 * uniquely named staging folder, stops any running copy, moves the old folder aside as a backup,
 * moves the stage into place, registers or reconfigures the service, and starts the app until Host
 * reports it ready. On failure, the new folder and any newly made profile are renamed with a
 * .failed suffix, a service this run created is deleted, and the backup is moved back and
 * restarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

class Setup {
    /// <summary>
    /// Name is set by Install from the install folder's name; Exists, Stop, Start, GrantService and
    /// the sc commands all read it afterwards.
    /// </summary>
    static string Name; static bool server, quiet;
    static bool IsAdmin(){ return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
    static bool Exists(){ return ServiceController.GetServices().Any(s=>string.Equals(s.ServiceName,Name,StringComparison.OrdinalIgnoreCase)); }
    static void Sc(string args){
        ProcessStartInfo info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),args);
        info.CreateNoWindow=true; info.UseShellExecute=false; info.RedirectStandardOutput=true;
        // Stdout is read to the end before WaitForExit so sc cannot block on a full pipe; the
        // output only fills the error message.
        using(Process process=Process.Start(info)){ string output=process.StandardOutput.ReadToEnd(); process.WaitForExit(); if(process.ExitCode!=0) throw new Exception("Hizmet işlemi başarısız. "+output); }
    }
    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing level that is a
    /// reparse point, so later moves and deletes can't be redirected. Levels that don't exist yet
    /// are skipped.
    /// </summary>
    static void NoLink(string path){ for(DirectoryInfo d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent) if(d.Exists && (d.Attributes&FileAttributes.ReparsePoint)!=0) throw new Exception("Bağlantı üzerinden kurulum yapılamaz. "+d.FullName); }
    static void GrantService(string folder){
        // The NT SERVICE account resolves only once the service exists, which is why this runs
        // after creation.
        SecurityIdentifier service=(SecurityIdentifier)new NTAccount("NT SERVICE\\"+Name).Translate(typeof(SecurityIdentifier));
        DirectorySecurity security=new DirectorySecurity();
        // Blocks inheritance and drops inherited rules, leaving Administrators and SYSTEM with
        // full control and the per-service account with modify, all inherited by children.
        security.SetAccessRuleProtection(true,false);
        SecurityIdentifier system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
        SecurityIdentifier admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
        security.SetOwner(admins);
        foreach(SecurityIdentifier sid in new[]{admins,system,service}) security.AddAccessRule(new FileSystemAccessRule(sid,sid==service?FileSystemRights.Modify:FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(folder,security);
    }
    static void Stop(bool existing){
        string session=Host.Link(server);
        if(server && existing){
            // For a service, checkIdle asks the running app for permission. Control throws if it
            // refuses, which aborts before the service is stopped.
            if(session!="") Host.Control(session,"checkIdle");
            using(ServiceController sc=new ServiceController(Name)) if(sc.Status!=ServiceControllerStatus.Stopped){ sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30)); }
        } else if(!server && session!=""){
            Host.Control(session,"stopForUpdate");
            // Waits up to 80 × 150 ms = 12 s for the session file to disappear, then checks health
            // again; a copy that still answers aborts the install. The final pause comes before
            // folders are moved.
            for(int i=0;i<80 && File.Exists(Path.Combine(Host.Profile(false),"oturum.txt"));i++) Thread.Sleep(150);
            if(Host.Link(false)!="") throw new Exception("Güncellemeden önce CodeNestia’yı kapatın.");
            Thread.Sleep(900);
        }
    }
    static string Start(){
        // Waits up to 28 s for Running, then polls Link with no process to watch.
        if(server){ using(ServiceController sc=new ServiceController(Name)){ sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(28)); } return Host.AwaitReady(true,null); }
        // A desktop runtime that never gets ready is ended, so rollback can move its folder and
        // the original error is the one reported.
        using(Process process=Host.Launch(false)){ try{ return Host.AwaitReady(false,process); } catch { try{ process.Kill(); process.WaitForExit(); } catch {} throw; } }
    }
    static void Shortcut(string home){
        string folder=Environment.GetFolderPath(server?Environment.SpecialFolder.CommonPrograms:Environment.SpecialFolder.Programs);
        if(string.IsNullOrEmpty(folder)) return;
        Directory.CreateDirectory(folder);
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link=shell.CreateShortcut(Path.Combine(folder,server?"CodeNestia Sunucu.lnk":"CodeNestia.lnk"));
        link.TargetPath=Path.Combine(home,Host.NameId+".exe"); link.WorkingDirectory=home; link.Save();
        string legacy=Path.Combine(folder,server?"CodeNest Sunucu.lnk":"CodeNest.lnk");
        // An old-name shortcut is deleted only if it points at this install's legacy exe, so
        // shortcuts to other installs remain.
        if(File.Exists(legacy)){ string target=shell.CreateShortcut(legacy).TargetPath; if(string.Equals(target,Path.Combine(home,"CodeNest.exe"),StringComparison.OrdinalIgnoreCase)) File.Delete(legacy); }
    }
    /// <summary>
    /// The exe path sits in escaped quotes inside the quoted binPath, so the service command line
    /// is the quoted exe followed by --service. sc needs the space after each "name=".
    /// </summary>
    static void ConfigureService(string exe,string displayName){ Sc("config "+Name+" binPath= \""+"\\\""+exe+"\\\" --service\" DisplayName= \""+displayName+"\""); Sc("description "+Name+" \""+displayName+" proje yönetimi ve HTTPS yayını\""); }
    static void Install(string source){
        // Name comes from the resolved root, so upgrading a legacy install keeps its service name.
        string home=Host.Root(server),profile=Host.Profile(server); Name=Path.GetFileName(home);
        string previousName=Host.InstalledName(home); string exe=Path.Combine(home,Host.NameId+".exe");
        bool existing=server && Exists(), hasOld=Directory.Exists(home);
        NoLink(home); NoLink(profile);
        // A folder at the target that holds no recognized install is never replaced.
        if(hasOld && previousName=="") throw new Exception("Hedefte başka bir klasör var. "+home);
        if(existing && !hasOld) throw new Exception("CodeNestia adında farklı bir hizmet var.");
        // A fresh service install refuses to take over a data folder that already exists.
        if(server && !existing && Directory.Exists(profile)) throw new Exception("Hizmet veri klasörü zaten var. Önce yöneticinizle kontrol edin.");
        // The random id makes the stage, backup and failure names unique per run. Cleanup checks
        // against it so it removes only folders this run named.
        string id=Guid.NewGuid().ToString("N"); string stage=home+".new-"+id; string backup=home+".previous-"+id;
        NoLink(stage); if(Directory.Exists(stage)) throw new Exception("Geçici kurulum klasörü zaten var.");
        Directory.CreateDirectory(stage);
        try{
            using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using(ZipArchive archive=new ZipArchive(input,ZipArchiveMode.Read))
            foreach(ZipArchiveEntry entry in archive.Entries){
                string target=Path.GetFullPath(Path.Combine(stage,entry.FullName));
                // Rejects entries whose resolved path leaves the stage, such as a name starting
                // with "..\", before anything is written outside it.
                if(!target.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("Paket yolu geçersiz.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target);
            }
            if(!File.Exists(Path.Combine(stage,Host.NameId+".build"))) throw new Exception("Paket eksik.");
            // The running copy is stopped only after the package extracted and checked out, so a
            // bad package leaves it running.
            Stop(existing);
        } catch { NoLink(stage); if(Path.GetFullPath(stage)==home+".new-"+id && Directory.Exists(stage)) Directory.Delete(stage,true); throw; }
        Directory.CreateDirectory(profile);
        // A source folder is remembered only in desktop mode and only if it contains yonet.py;
        // Launch reads it back.
        if(!server && source!=null && File.Exists(Path.Combine(source,"yonet.py"))) File.WriteAllText(Path.Combine(profile,"source.txt"),Path.GetFullPath(source),new UTF8Encoding(false));
        // From here until Start succeeds, home holds no working install; the catch below moves the
        // backup back.
        if(hasOld) Directory.Move(home,backup);
        bool created=false; string address;
        try{
            Directory.Move(stage,home);
            if(server){
                // created records that this run made the service, so rollback deletes only a
                // service it added.
                if(!existing){ Sc("create "+Name+" binPath= \""+"\\\""+exe+"\\\" --service\" start= auto obj= \"NT SERVICE\\"+Name+"\" DisplayName= \"CodeNestia\""); created=true; }
                // A legacy upgrade points the existing service at the new exe; rollback points it
                // back to the legacy exe.
                if(previousName==Host.LegacyId) ConfigureService(exe,"CodeNestia");
                // The unrestricted SID type gives the service its own SID, which GrantService's
                // rule targets.
                Sc("sidtype "+Name+" unrestricted"); GrantService(profile);
                if(created) Sc("description "+Name+" \"CodeNestia proje yönetimi ve HTTPS yayını\"");
            }
            address=Start();
        } catch {
            if(created) try{ Sc("delete "+Name); } catch {}
            if(server && !existing && Directory.Exists(profile)) Directory.Move(profile,profile+".failed-"+id);
            // Moves home aside only if it holds the new package's .build marker, meaning the stage
            // had already moved in.
            if(Directory.Exists(home) && File.Exists(Path.Combine(home,Host.NameId+".build"))) Directory.Move(home,home+".failed-"+id);
            // Errors from restoring the old service and restarting it are swallowed, so the
            // original exception is the one reported.
            if(hasOld){ Directory.Move(backup,home); try{ if(existing && previousName==Host.LegacyId) ConfigureService(Path.Combine(home,Host.LegacyId+".exe"),previousName); Start(); } catch {} }
            throw;
        }
        try{ Shortcut(home); } catch {}
        // The backup is deleted only when its path matches this run's name and it still holds the
        // same install; any failure leaves it on disk.
        if(hasOld){ try{ string full=Path.GetFullPath(backup); if(full==home+".previous-"+id && Host.InstalledName(full)==previousName){ NoLink(full); Directory.Delete(full,true); } } catch {} }
        if(!quiet) Process.Start(new ProcessStartInfo(address){UseShellExecute=true});
    }
    [STAThread] static int Main(string[] args){
        quiet=args.Contains("--quiet"); server=args.Contains("--service");
        try{
            // Without --service or --desktop, a Yes/No/Cancel prompt picks the mode, and Cancel
            // exits with 0.
            if(!server && !args.Contains("--desktop")){ DialogResult answer=MessageBox.Show("Windows hizmeti olarak kurulsun mu?\n\nEvet   ·   Sunucu, otomatik başlayan Windows hizmeti\nHayır   ·   Bu kullanıcı için masaüstü kurulumu\nİptal   ·   Kurulumdan çık","CodeNestia 1.13.0",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question); if(answer==DialogResult.Cancel) return 0; server=answer==DialogResult.Yes; }
            // Relaunches elevated, forwarding only --service and --quiet, and returns the elevated
            // run's exit code.
            if(server && !IsAdmin()){ ProcessStartInfo elevated=new ProcessStartInfo(Application.ExecutablePath,"--service"+(quiet?" --quiet":"")){UseShellExecute=true,Verb="runas"}; using(Process p=Process.Start(elevated)){ p.WaitForExit(); return p.ExitCode; } }
            // The Global mutex covers every session for service installs; the Local one covers
            // only the current session for desktop installs.
            using(Mutex mutex=new Mutex(false,server?"Global\\CodeNestSetup":"Local\\CodeNestDesktopSetup")){
                if(!mutex.WaitOne(0)) throw new Exception("Başka bir kurulum devam ediyor.");
                int source=Array.IndexOf(args,"--source");
                // The value after --source is used as the folder; if --source is the last
                // argument, the index error is caught below and the run returns 1.
                try{ Install(source>=0?args[source+1]:null); } finally { mutex.ReleaseMutex(); }
                return 0;
            }
        } catch(Exception problem){
            // Quiet runs write the full exception, with its stack trace, to a temp file instead of
            // showing a dialog.
            if(!quiet) MessageBox.Show(problem.Message,"CodeNestia kurulumu",MessageBoxButtons.OK,MessageBoxIcon.Error); else File.WriteAllText(Path.Combine(Path.GetTempPath(),"CodeNestia-setup-error.txt"),problem.ToString());
            return 1;
        }
    }
}
