/*
 * Sends page actions to an App as JSON strings and checks the outcome through toasts, the state's
 * settings, settings.json and side effects such as the clipboard and the browser opener. The tests
 * cover the watchlist limits and persistence, settings validation and token storage, recovery from
 * a damaged settings file, pause and refresh, actions refused in wallpaper mode, account actions,
 * and which links reach the browser. Toast() is read straight after Send, so each check relies on
 * the action having produced its toast by the time Send returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dalnono.Tests {
public class PageActionTests {
 static string Json(object o){return Data.Json.Serialize(o);}
 static string Add(string symbol,string name){return Json(new{action="add",symbol,name});}
 /// <summary>
 /// Stored symbols carry an exchange prefix, for example 600036 becomes SH600036 and 920001 becomes
 /// BJ920001.
 /// </summary>
 static string[] Symbols(App app){return ((object[])((IDictionary<string,object>)app.State()["settings"])["stocks"]).Select(s=>(string)((IDictionary<string,object>)s)["symbol"]).ToArray();}
 static bool Flag(App app,string name){return (bool)((IDictionary<string,object>)app.State()["settings"])[name];}

 [Fact] public void WatchlistAddsRemovesRefusesAndSurvivesRestart(){
  string dir;
  using(var app=new App(true)){
   dir=app.Dir;app.Send(Add("600036","招商银行"));Assert.Equal("已添加到自选股",app.Toast());app.Send(Add("920001",""));
   app.Send("{\"action\":\"remove\",\"symbol\":\"600519\"}");
   // This is the three defaults minus SH600519 plus the two new stocks, in insertion order.
   Assert.Equal(new[]{"SZ000001","SZ300750","SH600036","BJ920001"},Symbols(app));
   // These 26 additions bring the list to exactly 30, the limit refused below.
   for(int i=0;i<26;i++)app.Send(Add((601000+i).ToString(),""));
   // Each refused input leaves the list unchanged and shows its own toast. The cases are a blank
   // code, a 25-character name (24 is the most allowed), 000001.SZ, which normalizes to the
   // existing SZ000001, and a 31st stock.
   foreach(var c in new[]{Tuple.Create(Add(" ",""),"请输入6位股票代码，例如600519，或SH600519"),Tuple.Create(Add("600000",new string('名',25)),"股票名称不超过24个字"),
     Tuple.Create(Add("000001.SZ",""),"这只股票已在自选列表"),Tuple.Create(Add("601999",""),"最多添加30只自选股")}){app.Send(c.Item1);Assert.Equal(c.Item2,app.Toast());}
   Assert.Equal(30,Symbols(app).Length);
  }
  // A second App over the same directory must load all 30 stocks in their saved order, and the
  // stored name must appear in the file.
  using(var app=new App(true,dir)){var s=Symbols(app);Assert.Equal(30,s.Length);Assert.Equal("SH600036",s[2]);Assert.Contains("招商银行",File.ReadAllText(Path.Combine(dir,"settings.json")));}
 }

 [Fact] public void SettingsKeepTokensProtectedDropThemOnNewEndpointAndRefuseBadInput(){
  using(var app=new App(true)){
   // Each save is refused with its own toast. The cases are a plain-HTTP endpoint on a non-local
   // host, intervals of 29 and 3601 just outside 30 to 3600, an empty news format, and a token
   // containing a line break.
   foreach(var c in new[]{Tuple.Create(App.Save("http://example.com/v1/feed"),"接口必须使用HTTPS；本机开发地址可使用HTTP"),Tuple.Create(App.Save("",seconds:29),"刷新间隔为30–3600秒"),
     Tuple.Create(App.Save("",seconds:3601),"刷新间隔为30–3600秒"),Tuple.Create(App.Save("",format:""),"请选择新闻格式"),Tuple.Create(App.Save("",token:"a\nb"),"访问凭证格式不正确")}){app.Send(c.Item1);Assert.Equal(c.Item2,app.Toast());}
   // Plain HTTP is accepted for 127.0.0.1. With no seconds given, refreshSeconds is expected to be
   // saved as 120.
   app.Send(App.Save("http://127.0.0.1:1/v1/feed","secret-quote",newsToken:"secret-news"));Assert.Equal("设置已保存",app.Toast());
   string file=File.ReadAllText(Path.Combine(app.Dir,"settings.json"));var saved=Data.Json.Deserialize<Settings>(file);
   // Tokens are stored only in protected form: the raw text must not occur in the file, and
   // Data.Unprotect must give it back.
   Assert.DoesNotContain("secret",file);Assert.Equal("secret-quote",Data.Unprotect(saved.protectedToken));Assert.Equal("secret-news",Data.Unprotect(saved.protectedNewsToken));Assert.Equal(120,saved.refreshSeconds);
   // The state reports only whether tokens are configured and never carries their text.
   Assert.True(Flag(app,"tokenConfigured")&&Flag(app,"newsConfigured"));Assert.DoesNotContain("secret",Json(app.State()));
   // clearToken removes only the quote token and leaves the news token configured.
   app.Send(App.Save("http://127.0.0.1:1/v1/feed",clearToken:true));Assert.False(Flag(app,"tokenConfigured"));Assert.True(Flag(app,"newsConfigured"));
   app.Send(App.Save("http://127.0.0.1:1/v1/feed","t2"));Assert.True(Flag(app,"tokenConfigured"));
   // Changing both endpoints, here from port 1 to port 2, drops both stored tokens.
   app.Send(App.Save("http://127.0.0.1:2/v1/feed",news:"http://127.0.0.1:2/v1/news"));Assert.False(Flag(app,"tokenConfigured")||Flag(app,"newsConfigured"));
  }
 }

 [Fact] public void DamagedSettingsAreRecoveredFromBackup(){
  // settings.json is cut off mid-object, while the backup holds valid settings.
  string dir=App.NewDir();File.WriteAllText(Path.Combine(dir,"settings.json"),"{\"stocks\":[{\"symb");
  File.WriteAllText(Path.Combine(dir,"settings.json.bak"),"{\"stocks\":[{\"symbol\":\"601318\",\"name\":\"中国平安\"}],\"endpoint\":\"\",\"refreshSeconds\":60}");
  // The backup's stock is expected with its prefix, the broken file set aside under a
  // settings.json.damaged- name, and a recovery line in the log.
  using(var app=new App(true,dir)){Assert.Equal(new[]{"SH601318"},Symbols(app));Assert.Single(Directory.GetFiles(dir,"settings.json.damaged-*"));Assert.Contains("Settings recovered from validated backup",app.Log);}
 }

 [Fact] public void PauseStopsRefreshAndRefreshWithoutServiceStaysUnconfigured(){
  using(var app=new App(true)){
   // Sleeping just over five seconds first keeps the later manual refresh from being refused as
   // too soon.
   Thread.Sleep(5200);app.Send("{\"action\":\"pause\"}");Assert.Equal(true,app.State()["paused"]);
   // While paused, a refresh changes nothing: nextFetch stays the same and no toast appears.
   var due=app.Field<DateTime>("nextFetch");app.Send("{\"action\":\"refresh\"}");Assert.Equal(due,app.Field<DateTime>("nextFetch"));Assert.Null(app.Toast());
   // Tray menu item 1 resumes. It is clicked on the UI thread through app.Ui.
   app.Ui(()=>app.Field<NotifyIcon>("tray").ContextMenuStrip.Items[1].PerformClick());Assert.Equal(false,app.State()["paused"]);
   app.Send("{\"action\":\"refresh\"}");Assert.NotEqual(due,app.Field<DateTime>("nextFetch"));app.Send("{\"action\":\"refreshNews\"}");
   // With no endpoints configured, both statuses stay unconfigured and neither refresh shows a
   // toast.
   var s=app.State();Assert.Equal("unconfigured",s["status"]);Assert.Equal("unconfigured",s["newsStatus"]);Assert.Null(app.Toast());
   // A refresh straight after the previous one is answered with the please-wait toast.
   app.Send("{\"action\":\"refresh\"}");Assert.Equal("请稍候再刷新",app.Toast());
  }
 }

 [Fact] public void WallpaperModeRefusesActionsAndAccountActionsAnswerFreeEdition(){
  string dir;
  using(var app=new App(false)){
   // In wallpaper mode (App(false)) the page action is refused with a toast pointing to the
   // desktop entry, and the three defaults stay.
   dir=app.Dir;app.Send("{\"action\":\"add\",\"symbol\":\"600036\"}");Assert.Equal("请点击桌面右下角的操作入口进入交互",app.Toast());Assert.Equal(3,Symbols(app).Length);
   // Without a registration key, backupAccount answers with the toast about keeping the original
   // activation code.
   app.Send("{\"action\":\"interact\"}");app.Send("{\"action\":\"backupAccount\"}");Assert.Equal("开通码账号请保管运营方提供的原始开通码",app.Toast());
   // backupAccount's toast comes between, so each billing action's own toast is what is read.
   foreach(var a in new[]{"plans","trial","purchase","orderStatus","activate"}){app.Send("{\"action\":\"backupAccount\"}");app.Send("{\"action\":\""+a+"\"}");Assert.Equal("免费版无需开通或付款",app.Toast());}
  }
  // A registration key protected with Data.Protect is written straight into settings.json between
  // the two runs.
  var settings=Data.Json.Deserialize<Settings>(File.ReadAllText(Path.Combine(dir,"settings.json")));settings.protectedRegistrationKey=Data.Protect("recovery-key");
  File.WriteAllText(Path.Combine(dir,"settings.json"),Data.Json.Serialize(settings));
  using(var app=new App(true,dir)){
   // With a key present, backupAccount copies GS- followed by the key. The clipboard is read on
   // the UI thread.
   app.Send("{\"action\":\"backupAccount\"}");Assert.Equal("账号恢复码已复制，请妥善保存，不要分享给他人",app.Toast());string text=null;app.Ui(()=>text=Clipboard.GetText());Assert.Equal("GS-recovery-key",text);
  }
 }

 [Fact] public void OpenHandsOnlyHttpsLinksToTheBrowser(){
  string bin=App.NewDir(),opened=Path.Combine(bin,"opened"),path=Environment.GetEnvironmentVariable("PATH");
  // A script named xdg-open, placed first on PATH, appends each URL it receives to the opened
  // file, so the test can see what the app handed over.
  File.WriteAllText(Path.Combine(bin,"xdg-open"),"#!/bin/sh\necho \"$1\" >> '"+opened+"'\n");System.Diagnostics.Process.Start("chmod","+x "+bin+"/xdg-open").WaitForExit();
  Environment.SetEnvironmentVariable("PATH",bin+":"+path);
  try{using(var app=new App(true)){
   // Of plain HTTP, file, HTTPS with user info, and HTTPS with a query, only the last may be
   // opened, with its query intact.
   foreach(var url in new[]{"http://news.example.org/a","file:///etc/passwd","https://user@news.example.org/b","https://news.example.org/c?x=1&y=2"})app.Send(Json(new{action="open",url}));
   // The half-second sleep gives any further launches time to write before the file is checked to
   // hold exactly one line.
   App.Wait(()=>File.Exists(opened));Thread.Sleep(500);Assert.Equal("https://news.example.org/c?x=1&y=2\n",File.ReadAllText(opened));
  }}finally{Environment.SetEnvironmentVariable("PATH",path);}
 }
}
}
