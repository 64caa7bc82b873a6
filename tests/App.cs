using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace Dalnono.Tests {
/// <summary>Starts the program as its Main does, on the tests' UI thread, and works it through the WebView2 stand-in's two boxes.</summary>
sealed class App:IDisposable{
 public readonly string Dir;public WallpaperForm Form;readonly ManualResetEventSlim ended=new ManualResetEventSlim();TextBox posted,input;
 // One UI thread runs every start in turn: Mono's WindowsFormsSynchronizationContext posts every await's
 // continuation to the first thread that ran a message loop.
 static readonly BlockingCollection<Action> Runs=new BlockingCollection<Action>();
 static App(){var ui=new Thread(()=>{foreach(var run in Runs.GetConsumingEnumerable())run();}){IsBackground=true};ui.SetApartmentState(ApartmentState.STA);ui.Start();}
 /// <summary>The page's settings message.</summary>
 public static string Save(string endpoint,string token="",int seconds=120,string news="",string newsToken="",string format="json",bool clearToken=false){
  return Data.Json.Serialize(new{action="settings",endpoint,token,clearToken,refreshSeconds=seconds,newsEndpoint=news,newsToken,newsFormat=format,clearNewsToken=false});}
 public static string NewDir(){string d=Path.Combine(Path.GetTempPath(),"dalnono-"+Path.GetRandomFileName());Directory.CreateDirectory(d);return d;}
 public App(bool window,string dir=null){
  Dir=dir??NewDir();var args=window?new[]{"--data-dir",Dir,"--window"}:new[]{"--data-dir",Dir};
  // After each run the single-instance mutex is released, as the process's exit would.
  Runs.Add(()=>{try{typeof(Program).GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{args});using(var m=Mutex.OpenExisting(@"Local\DalnonoWallpaper-"+Environment.UserName))m.ReleaseMutex();}catch{}finally{ended.Set();}});
  Wait(()=>(Form=Application.OpenForms.OfType<WallpaperForm>().FirstOrDefault())!=null&&Log.Contains("Startup mode="));
  Ui(()=>{var web=Form.Controls.OfType<WebView2>().Single();posted=web.Controls.OfType<TextBox>().Single(t=>t.Multiline);input=web.Controls.OfType<TextBox>().Single(t=>!t.Multiline);});
  Wait(()=>State()!=null);
 }
 public string Log{get{string p=Path.Combine(Dir,"app.log");return File.Exists(p)?File.ReadAllText(p):"";}}
 public void Ui(Action a){Form.Invoke(a);}
 public T Field<T>(string name){T v=default(T);Ui(()=>v=(T)typeof(WallpaperForm).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(Form));return v;}
 /// <summary>Calls a non-public method, as Windows Forms would deliver an event or message.</summary>
 public void Call(object target,string name,params object[] args){Ui(()=>target.GetType().GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(target,args));}
 public bool Interactive{get{return (bool)State()["interactive"];}}
 /// <summary>Types the JSON the page would post into the input box and presses Enter.</summary>
 public void Send(string json){Ui(()=>{input.Text=json;typeof(Control).GetMethod("OnKeyDown",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(input,new object[]{new KeyEventArgs(Keys.Enter)});});}
 public IDictionary<string,object> Last(string type){string text="";Ui(()=>text=posted.Text);
  return text.Split('\n').Reverse().Where(l=>l.Contains("\"type\":\""+type+"\"")).Select(l=>(IDictionary<string,object>)Data.Json.DeserializeObject(l)).FirstOrDefault();}
 public IDictionary<string,object> State(){return Last("state");}
 public string Toast(){var t=Last("toast");return t==null?null:(string)t["message"];}
 public static void Wait(Func<bool> condition,int ms=15000){var end=DateTime.UtcNow.AddMilliseconds(ms);while(true){try{if(condition())return;}catch(InvalidOperationException){}Assert.True(DateTime.UtcNow<end,"timed out");Thread.Sleep(100);}}
 public bool Exited{get{return ended.IsSet;}}
 public void Dispose(){if(!Exited)try{Ui(()=>Form.Close());}catch(ObjectDisposedException){}Assert.True(ended.Wait(15000));}
}
}
