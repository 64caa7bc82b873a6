using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Dalnono.Tests {
public class FeedTests {
 /// <summary>
 /// Binding port 0 lets the system pick an unused loopback port; the port is read and released at
 /// once for the caller to bind.
 /// </summary>
 static int FreePort(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();int port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();return port;}
 /// <summary>
 /// Builds a schema-1 quote answer for SH600519, stamped with the current UTC time. Only the price
 /// varies, and Feed(-1) is used below to make an answer the app must refuse.
 /// </summary>
 static string Feed(double price){string now=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
  return "{\"schemaVersion\":1,\"source\":\"T\",\"asOf\":\""+now+"\",\"delayMinutes\":0,\"quotes\":[{\"symbol\":\"SH600519\",\"price\":"+price+",\"previousClose\":90,\"asOf\":\""+now+"\"}]}";}
 static IDictionary<string,object> Map(object o){return (IDictionary<string,object>)o;}
 /// <summary>
 /// Gives an empty array while that part of the state is still null, so waits can poll before the
 /// first snapshot arrives.
 /// </summary>
 static object[] Items(App app,string part,string list){var p=app.State()[part];return p==null?new object[0]:(object[])Map(p)[list];}

 /// <summary>A service of the test's own on 127.0.0.1 that gives the answer set last and keeps what the last request carried.</summary>
 sealed class Service:IDisposable{
  /// <summary>
  /// Answer is volatile because the test thread replaces it while the listener thread reads it. It
  /// must be set before the app sends a request. Query, Authorization and DeviceId are overwritten
  /// by every request, so they show only the last one.
  /// </summary>
  readonly HttpListener listener=new HttpListener();public readonly string Url="http://127.0.0.1:"+FreePort();public volatile Tuple<int,string> Answer;public string Query,Authorization,DeviceId;
  /// <summary>
  /// The loop runs on a background thread so it cannot keep the test process alive. Dispose closes
  /// the listener, GetContext then throws HttpListenerException, and the thread ends quietly.
  /// </summary>
  public Service(){listener.Prefixes.Add(Url+"/");listener.Start();new Thread(()=>{try{while(true){var c=listener.GetContext();Query=c.Request.QueryString["symbols"];Authorization=c.Request.Headers["Authorization"];DeviceId=c.Request.Headers["X-Device-Id"];
   var body=Encoding.UTF8.GetBytes(Answer.Item2);c.Response.StatusCode=Answer.Item1;c.Response.OutputStream.Write(body,0,body.Length);c.Response.Close();}}catch(HttpListenerException){}}){IsBackground=true}.Start();}
  public void Dispose(){listener.Close();}
 }

 [Fact] public void QuotesAndNewsComeFromTheStandInServices(){
  int port=FreePort();string url="http://127.0.0.1:"+port,bin=AppDomain.CurrentDomain.BaseDirectory,publisher=Path.Combine(bin,"news-publisher.json");
  var server=Process.Start(new ProcessStartInfo("mono","\""+Path.Combine(bin,"FeedServer.exe")+"\" "+port){UseShellExecute=false,RedirectStandardOutput=true});
  // The first assertion below expects the app to take this newsEndpoint into its settings. The
  // finally block deletes the file so later Apps do not read it.
  File.WriteAllText(publisher,"{\"newsEndpoint\":\""+url+"/v1/news\"}");
  // Reading one line waits for the server's startup banner, so the app does not connect before the
  // listener is up.
  try{server.StandardOutput.ReadLine();
   using(var app=new App(true)){
    App.Wait(()=>(string)app.State()["newsStatus"]=="connected");Assert.Equal(url+"/v1/news",Map(app.State()["settings"])["newsEndpoint"]);Assert.Equal(3,Items(app,"newsSnapshot","events").Length);
    app.Send(App.Save(url+"/v1/feed",seconds:30,news:url+"/v1/news.rss",format:"rss"));
    // The wait also needs all three events to carry reportDate, the field RSS parsing sets (see
    // RuleTests), so the RSS answer has replaced the JSON one.
    App.Wait(()=>(string)app.State()["status"]=="connected"&&Items(app,"newsSnapshot","events").Select(Map).Count(e=>e.ContainsKey("reportDate"))==3);
    // FeedServer returns only the requested symbols. Sorting makes the check independent of the
    // order in which they are listed.
    Assert.Equal(new[]{"SH000001","SH600519","SZ000001","SZ300750","SZ399001","SZ399006"},Items(app,"snapshot","quotes").Select(q=>(string)Map(q)["symbol"]).OrderBy(s=>s));
    // testSource checks an endpoint without saving it, and its result is reported only as toast
    // text.
    app.Send(Data.Json.Serialize(new{action="testSource",kind="quote",endpoint=url+"/v1/feed",token=""}));App.Wait(()=>app.Toast()=="连接测试成功，数据格式有效；点击保存后启用");
   }
  }finally{File.Delete(publisher);server.Kill();}
 }

 [Fact] public void QuoteRefreshCarriesWatchlistDeviceAndTokenAndHandlesBadAnswers(){
  using(var service=new Service())using(var app=new App(true)){
   string feed=service.Url+"/v1/feed";service.Answer=Tuple.Create(200,Feed(100));
   app.Send(App.Save(feed,"tk",seconds:30));App.Wait(()=>(string)app.State()["status"]=="connected");
   // The symbols query follows the default watchlist in its stored order, and the token is sent as
   // a Bearer header.
   Assert.Equal("SH600519,SZ000001,SZ300750,SH000001,SZ399001,SZ399006",service.Query);Assert.Equal("Bearer tk",service.Authorization);
   Assert.Equal(Data.Json.Deserialize<Settings>(File.ReadAllText(Path.Combine(app.Dir,"settings.json"))).deviceId,service.DeviceId);
   // nextFetch should lie about one 30-second interval ahead. The 20-second lower bound allows for
   // the time spent before this check.
   Assert.InRange((app.Field<DateTime>("nextFetch")-DateTime.UtcNow).TotalSeconds,20,30);
   // A manual refresh right after another is refused (see PageActionTests), so the test sleeps
   // first.
   Thread.Sleep(5000);service.Answer=Tuple.Create(200,Feed(-1));app.Send("{\"action\":\"refresh\"}");
   // The invalid answer sets status to offline with the price error, while the last good single
   // quote stays in the snapshot.
   App.Wait(()=>(string)app.State()["status"]=="offline");Assert.Equal("无效行情数值：price",app.State()["error"]);Assert.Single(Items(app,"snapshot","quotes"));
   app.Send(Data.Json.Serialize(new{action="testSource",kind="quote",endpoint=feed,token=""}));App.Wait(()=>app.Toast()=="连接测试失败：无效行情数值：price");
   // The quote body offered as JSON news is refused with the time-or-zone message.
   app.Send(Data.Json.Serialize(new{action="testSource",kind="news",endpoint=service.Url+"/v1/news",token="",format="json"}));App.Wait(()=>app.Toast()=="连接测试失败：缺少有效的数据时间或时区");
   // A 401 answer gives unauthorized and drops the kept snapshot, unlike the invalid-data case
   // above.
   service.Answer=Tuple.Create(401,"");app.Send(App.Save(feed,"tk",seconds:30));App.Wait(()=>(string)app.State()["status"]=="unauthorized");Assert.Null(app.State()["snapshot"]);
   app.Send(App.Save(feed,"tk",seconds:30,news:service.Url+"/v1/news"));App.Wait(()=>(string)app.State()["newsStatus"]=="offline");Assert.Equal("资讯更新失败，保留上次内容",app.State()["newsError"]);
   // After Dispose nothing listens on the port, so the connection failure gives the network
   // message.
   service.Dispose();app.Send(App.Save(feed,"tk",seconds:30));App.Wait(()=>(string)app.State()["status"]=="offline");Assert.Equal("无法连接数据服务，请检查网络和接口设置",app.State()["error"]);
  }
 }
}
}
