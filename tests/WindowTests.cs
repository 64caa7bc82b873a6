/*
 * Checks the App's window modes: starting interactive or as wallpaper, switching from the page,
 * the tray, the hotkey and command messages, and keeping the pause state and wallpaper parent
 * right as other windows take the screen. Hotkeys are probed through DesktopHost.RegisterHotKey,
 * and UI objects are touched only through app.Ui or app.Call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Dalnono.Tests {
public class WindowTests {
 /// <summary>
 /// MOD_NOREPEAT (0x4000), MOD_CONTROL (2) and MOD_ALT (1). With virtual key 0x57 ('W') this is
 /// Ctrl+Alt+W.
 /// </summary>
 const uint Keys=0x4000|2|1;
 /// <summary>
 /// Reads Visible on the UI thread.
 /// </summary>
 static bool Visible(App app,Form f){bool v=false;app.Ui(()=>v=f.Visible);return v;}

 [Fact] public void StartsInteractiveAndExitsFromPage(){
  string log;
  using(var app=new App(true)){
   var s=app.State();Assert.Equal(true,s["interactive"]);Assert.Equal("Ctrl+Alt+W",s["hotkeyText"]);
   Assert.Contains("Startup mode=interactive",app.Log);Assert.True(File.Exists(Path.Combine(app.Dir,"runtime-status.json")));
   app.Send("{\"action\":\"exit\"}");App.Wait(()=>app.Exited);log=app.Log;
  }
  // The exit line must be the last one written to the log.
  Assert.EndsWith("Exit: wallpaper window removed; existing desktop retained"+Environment.NewLine,log);
  // Registering Ctrl+Alt+W must succeed after exit, which shows that the app released its hotkey.
  Assert.True(DesktopHost.RegisterHotKey(new IntPtr(0x7001),1,Keys,0x57));DesktopHost.UnregisterHotKey(new IntPtr(0x7001),1);
 }

 [Fact] public void StartsAsWallpaperWithNextFreeHotkeyAndFloatingButtonEntersInteraction(){
  // Holding Ctrl+Alt+W first forces the app onto its next free choice, Ctrl+Alt+F10.
  var other=new IntPtr(0x7002);Assert.True(DesktopHost.RegisterHotKey(other,1,Keys,0x57));
  try{using(var app=new App(false)){
   var s=app.State();Assert.Equal(false,s["interactive"]);Assert.Equal(true,s["verified"]);Assert.Equal("Ctrl+Alt+F10",s["hotkeyText"]);
   Assert.Contains("Desktop placement host=Progman",app.Log);
   var status=(IDictionary<string,object>)Data.Json.DeserializeObject(File.ReadAllText(Path.Combine(app.Dir,"runtime-status.json")));
   // runtime-status.json must record wallpaper mode, with the actual parent equal to the expected
   // one.
   Assert.Equal("wallpaper",status["mode"]);Assert.Equal(status["expectedParent"],status["parent"]);
   var button=app.Field<Form>("desktopControl");Assert.True(Visible(app,button));
   // The floating button's bottom-right corner sits 16 pixels inside the working area's
   // bottom-right corner.
   Rectangle work=Screen.PrimaryScreen.WorkingArea,b=Rectangle.Empty;app.Ui(()=>b=button.Bounds);Assert.Equal(new Point(work.Right-16,work.Bottom-16),new Point(b.Right,b.Bottom));
   app.Ui(()=>((Button)button.Controls[0]).PerformClick());
   Assert.True(app.Interactive);Assert.False(Visible(app,button));
  }}finally{DesktopHost.UnregisterHotKey(other,1);}
 }

 [Fact] public void TogglesFromPageTrayHotkeyAndCommandMessage(){
  string log;
  using(var app=new App(true)){
   var tray=app.Field<NotifyIcon>("tray");
   app.Send("{\"action\":\"wallpaper\"}");App.Wait(()=>!app.Interactive);
   app.Send("{\"action\":\"interact\"}");App.Wait(()=>app.Interactive);
   // Tray item 0 switches to wallpaper, and a double-click on the tray switches back.
   app.Ui(()=>tray.ContextMenuStrip.Items[0].PerformClick());Assert.False(app.Interactive);
   app.Call(tray,"OnDoubleClick",EventArgs.Empty);Assert.True(app.Interactive);
   // 0x0312 is WM_HOTKEY, and id 1 at the command window toggles the mode again.
   var commands=app.Field<CommandWindow>("commands");app.Call(commands,"WndProc",Message.Create(commands.Handle,0x0312,new IntPtr(1),IntPtr.Zero));Assert.False(app.Interactive);
   app.Call(app.Form,"WndProc",Message.Create(IntPtr.Zero,0x8001,IntPtr.Zero,IntPtr.Zero));Assert.True(app.Interactive);
   // Tray item 2 exits the app.
   app.Ui(()=>tray.ContextMenuStrip.Items[2].PerformClick());App.Wait(()=>app.Exited);log=app.Log;
  }
  Assert.EndsWith("Exit: wallpaper window removed; existing desktop retained"+Environment.NewLine,log);
 }

 [Fact] public void TickPausesUnderFullscreenWindowAndReattachesLostParent(){
  using(var app=new App(false)){
   IntPtr form=IntPtr.Zero,other=new IntPtr(0x7100),desktop=app.Field<IntPtr>("desktop");app.Ui(()=>form=app.Form.Handle);
   var button=app.Field<Form>("desktopControl");Rectangle screen=Screen.PrimaryScreen.Bounds;
   // A window covering the primary screen and brought to the foreground (0x40 is SWP_SHOWWINDOW)
   // must pause the app and hide the button.
   DesktopHost.SetWindowPos(other,IntPtr.Zero,screen.X,screen.Y,screen.Width,screen.Height,0x40);DesktopHost.SetForegroundWindow(other);
   App.Wait(()=>(bool)app.State()["paused"]&&!Visible(app,button));
   DesktopHost.SetForegroundWindow(form);
   App.Wait(()=>!(bool)app.State()["paused"]&&Visible(app,button));
   // After the form is detached, the app must reparent it to the stored desktop handle and mark
   // its placement verified again.
   DesktopHost.SetParent(form,IntPtr.Zero);
   App.Wait(()=>DesktopHost.GetParent(form)==desktop&&(bool)app.State()["verified"]);
  }
 }
}
}
