/*
 * Links the app to the desktop through per-user registry entries for autostart and URL schemes. It
 * opens validated links and folders, using xdg-open on Unix. It shows toast notifications and
 * writes an error log that rotates app.log.
 */
using Microsoft.Win32;
using AutoSearcher.Core;
using CommunityToolkit.WinUI.Notifications;
using Windows.UI.Notifications;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;

namespace AutoSearcher;
internal static class WindowsIntegration{
 const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
 /// <summary>
 /// The older "AutoSearcher" value also counts as enabled; a missing key yields null, hence false.
 /// </summary>
 public static bool AutostartEnabled{get{using var k=Registry.CurrentUser.OpenSubKey(RunKey);return k?.GetValue("IzerKa") is string||k?.GetValue("AutoSearcher") is string;}}
 /// <summary>
 /// "AutoSearcher" is removed either way, so enabling moves autostart to the "IzerKa" value; a
 /// false flag makes deleting an absent value a no-op.
 /// </summary>
 public static void SetAutostart(bool enabled){using var k=Registry.CurrentUser.CreateSubKey(RunKey);if(enabled)k.SetValue("IzerKa","\""+Environment.ProcessPath+"\" --background");else k.DeleteValue("IzerKa",false);k.DeleteValue("AutoSearcher",false);}
 /// <summary>
 /// Both schemes get one handler; "%1" hands the activated URL to the executable as its argument.
 /// </summary>
 public static void RegisterProtocol(){foreach(var p in new[]{"izerka","autosearcher"}){using var k=Registry.CurrentUser.CreateSubKey(@"Software\Classes\"+p);k.SetValue("","URL:IzerKa");k.SetValue("URL Protocol","");using var c=k.CreateSubKey(@"shell\open\command");c.SetValue("","\""+Environment.ProcessPath+"\" \"%1\"");}}
 public static void OpenLink(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(uri.UserInfo))throw new ArgumentException("Nieprawidłowy link HTTPS.");Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true},uri.AbsoluteUri);}
 public static void OpenFolder(string path){Start(new ProcessStartInfo("explorer.exe","\""+path+"\""){UseShellExecute=true},path);}
 /// <summary>
 /// Outside Windows the desktop's opener, xdg-open, gets the address or folder: Mono's shell-execute
 /// never runs it, and there is no explorer.exe.
 /// </summary>
 public static void Start(ProcessStartInfo windows,string target){if(Environment.OSVersion.Platform==PlatformID.Unix)Process.Start(new ProcessStartInfo("xdg-open","\""+target+"\""){UseShellExecute=false});else Process.Start(windows);}
}
/// <summary>
/// An empty Url falls back to izerka:open, and a relative one makes the Uri constructor throw. The
/// tag is the first 16 hex characters of a SHA-256 hash of Key, so a notice with the same key
/// replaces the earlier toast in the group.
/// </summary>
internal sealed class WindowsNotifier:INotifier{public void Show(Notice notice){var u=new Uri(string.IsNullOrWhiteSpace(notice.Url)?"izerka:open":notice.Url);if(u.Scheme is not("https" or "izerka" or "autosearcher"))throw new ArgumentException("Nieprawidłowy adres powiadomienia.");new ToastContentBuilder().SetProtocolActivation(u).AddText(notice.Title).AddText(notice.Body).Show(t=>{t.Tag=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(notice.Key))).Substring(0,16);t.Group="IzerKa";t.ExpirationTime=DateTimeOffset.Now.AddDays(2);});}}
internal static class Log{private static readonly object gate=new();private static string directoryPath="";
 /// <summary>
 /// Setting this rebuilds SyncFile and Sync for the new folder; before that, SyncFile has an empty
 /// path and Sync is None.
 /// </summary>
 public static string DirectoryPath{get=>directoryPath;set{directoryPath=value;SyncFile=new SyncLogFile(value,2000000,5);Sync=new SyncDiagnostics(SyncFile.Append);}}
 public static SyncLogFile SyncFile{get;private set;}=new("",2000000,5); public static SyncDiagnostics Sync{get;private set;}=SyncDiagnostics.None;
 /// <summary>
 /// A log over 1,000,000 bytes is moved to app.log.1, replacing it. The lock keeps the rotation and
 /// the append together, and any file error is swallowed.
 /// </summary>
 public static void Error(Exception e){Sync.Error("application.error",e);lock(gate){try{Directory.CreateDirectory(DirectoryPath);var p=Path.Combine(DirectoryPath,"app.log");if(File.Exists(p)&&new FileInfo(p).Length>1000000)File.Move(p,p+".1",true);File.AppendAllText(p,$"{DateTimeOffset.Now:O} {e.GetType().Name}\n{e.StackTrace}\n");}catch{}}}}
