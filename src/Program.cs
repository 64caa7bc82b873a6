/*
 * Starts the wallpaper app: it picks a writable data folder, can run a self-test and exit, and
 * runs WallpaperForm only for the first instance per user, using a named mutex.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace Dalnono {
 internal static class Program {
  [STAThread] static void Main(string[] args) {
   // The data folder defaults to one beside the executable. A later --data-dir overrides an
   // earlier one, and a trailing flag with no value is ignored.
   string baseDir=AppDomain.CurrentDomain.BaseDirectory;Data.DirectoryPath=Path.Combine(baseDir,"data");for(int i=0;i<args.Length-1;i++){if(args[i]=="--data-dir"){Data.DirectoryPath=Path.GetFullPath(args[i+1]);}}
   // Writing and then deleting a probe file proves the folder is writable before anything else
   // uses it.
   try{Directory.CreateDirectory(Data.DirectoryPath);Data.Atomic("write-check","ok");File.Delete(Path.Combine(Data.DirectoryPath,"write-check"));}catch{ MessageBox.Show("请将完整软件包解压到可写文件夹后启动。","zenvatra");return; }
   if(Array.IndexOf(args, "--self-test") >= 0) { try { Data.SelfTest(); Environment.ExitCode = 0; } catch (Exception e) { Data.Atomic("self-test.json", Data.Json.Serialize(new { error = e.Message })); Environment.ExitCode = 1; } return; }
   bool first; using (new Mutex(true, @"Local\DalnonoWallpaper-" + Environment.UserName, out first)) {
   // A second instance finds the first one's message-only command window, signals it, waits at
   // most one second, and exits.
   if (!first) { IntPtr h = DesktopHost.FindWindowEx(new IntPtr(-3), IntPtr.Zero, null, CommandWindow.Caption); if(h!=IntPtr.Zero){ IntPtr ignored;DesktopHost.SendMessageTimeout(h,0x8001,IntPtr.Zero,IntPtr.Zero,0x2,1000,out ignored);} return; }
   DesktopHost.SetProcessDPIAware();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   Application.ThreadException+=delegate(object s,ThreadExceptionEventArgs e){Data.Log("UI error: "+e.Exception.GetType().Name);MessageBox.Show("操作未完成，请退出后重试。日志保存在软件data目录。","zenvatra");};
   try{Application.Run(new WallpaperForm(baseDir,Array.IndexOf(args, "--window")>=0));}catch(Exception ex){Data.Log("Fatal: "+ex.GetType().Name+" "+ex.Message);MessageBox.Show("启动失败："+ex.Message,"zenvatra");}
 }
 }
 }
 internal sealed class DesktopControlForm : Form { protected override bool ShowWithoutActivation { get { return true; } } public DesktopControlForm() { } }
}
