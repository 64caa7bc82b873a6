/*
 * Persists a stock watchlist and account settings, validates market and news JSON feeds, and hosts
 * a WinForms window behind the Windows desktop icons. Data holds the shared serializer and
 * directory path; Atomic writes each file through a temp file and keeps a .bak copy, which Load
 * falls back to when the main settings file fails validation. Snapshot and NewsSnapshot only
 * validate feed JSON, throwing InvalidDataException at the first bad field, and return the parsed
 * dictionaries. DesktopHost reparents a form into the desktop wallpaper layer through user32 and
 * undoes that in Detach. CommandWindow is a hidden window that turns a global hotkey or a posted
 * message into a toggle callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dalnono {
public sealed class Stock { public string symbol {get;set;} public string name {get;set;} }
public sealed class Settings {
 /// <summary>
 /// The protected* strings hold Base64 DPAPI ciphertext from Data.Protect, readable only by the
 /// same Windows user; refreshSeconds is clamped to 30–3600 when loaded.
 /// </summary>
 public List<Stock> stocks {get;set;} public string endpoint {get;set;} public string newsEndpoint {get;set;} public string newsFormat {get;set;} public string protectedNewsToken {get;set;} public bool newsConfigured {get;set;} public string protectedToken {get;set;} public int refreshSeconds {get;set;}
 public string deviceId {get;set;} public string customerId {get;set;} public string expiresAt {get;set;} public string protectedRegistrationKey {get;set;} public string pendingOrder {get;set;} public string purchaseKey {get;set;} public string purchasePlan {get;set;}
 /// <summary>
 /// Defaults apply when no settings file exists: three sample stocks, no endpoint and a 60-second
 /// refresh; the remaining strings stay null.
 /// </summary>
 public Settings(){ stocks=new List<Stock>{new Stock{symbol="SH600519",name="贵州茅台"},new Stock{symbol="SZ000001",name="平安银行"},new Stock{symbol="SZ300750",name="宁德时代"}}; endpoint="";protectedToken="";refreshSeconds=60;}
}
public static class Data {
 /// <summary>
 /// 2&lt;&lt;20 is 2,097,152 characters, the same figure as the byte cap in ReadSettings.
 /// DirectoryPath is shared by every file method and must be set before any of them runs.
 /// </summary>
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=2<<20,RecursionLimit=30}; public static string DirectoryPath;
 /// <summary>
 /// Missing keys and null values both give "", so Integer falls back on them too; for example, a
 /// missing schemaVersion reads as 0 and fails the version check.
 /// </summary>
 public static string Text(IDictionary<string,object> d,string k){object v;return d.TryGetValue(k,out v)&&v!=null?Convert.ToString(v):"";}
 public static int Integer(IDictionary<string,object> d,string k,int fallback){int v;return int.TryParse(Text(d,k),out v)?v:fallback;}
 /// <summary>
 /// Accepts three forms and returns PREFIX+6 digits. "000001.sz" is upper-cased, matches the suffix
 /// form and becomes "SZ000001". A bare "600519" starts with 6 and gets SH; "920001" starts with
 /// 92, and codes starting with 4 or 8 also get BJ; "300750" falls through to SZ. Anything else
 /// throws ArgumentException.
 /// </summary>
 public static string Normalize(string s){s=(s??"").Trim().ToUpperInvariant(); if(Regex.IsMatch(s,"^\\d{6}\\.(SH|SZ|BJ)$"))s=s.Substring(7,2)+s.Substring(0,6); if(Regex.IsMatch(s,"^\\d{6}$"))s=(s[0]=='6'?"SH":((s[0]=='4'||s[0]=='8'||s.StartsWith("92"))?"BJ":"SZ"))+s; if(!Regex.IsMatch(s,"^(SH|SZ|BJ)\\d{6}$"))throw new ArgumentException("请输入6位股票代码，例如600519，或SH600519");return s;}
 public static Uri Endpoint(string value){Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment)) throw new ArgumentException("接口地址格式不正确"); if(u.Scheme!="https"&&!(u.Scheme=="http"&&(u.Host=="127.0.0.1"||u.Host=="localhost"||u.Host=="[::1]")))throw new ArgumentException("接口必须使用HTTPS；本机开发地址可使用HTTP");return u;}
 /// <summary>
 /// Empty maps to empty without touching DPAPI. Unprotect throws FormatException for bad Base64 and
 /// CryptographicException for ciphertext from another user, and Load treats both as corruption.
 /// </summary>
 public static string Protect(string token){return string.IsNullOrEmpty(token)?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser));}
 public static string Unprotect(string token){return string.IsNullOrEmpty(token)?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(token),null,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// File.Replace moves the previous file to name.bak, so settings.json.bak always holds the version
 /// before the last save. A failed write leaves only the .tmp file and the existing file untouched.
 /// </summary>
 public static void Atomic(string name,string text){string p=Path.Combine(DirectoryPath,name),t=p+".tmp";File.WriteAllText(t,text,new UTF8Encoding(false));if(File.Exists(p))File.Replace(t,p,p+".bak");else File.Move(t,p);}
 /// <summary>
 /// Returns defaults only when both the file and its backup are missing. If the main file fails, a
 /// valid backup becomes the new main file and the bad file is kept. If both fail,
 /// InvalidDataException is thrown and neither file is changed.
 /// </summary>
 public static Settings Load(){
  string path=Path.Combine(DirectoryPath,"settings.json"),backup=path+".bak";
  if(!File.Exists(path)&&!File.Exists(backup))return new Settings();
  try{return ReadSettings(path);}catch(Exception error){
   // InvalidDataException derives from IOException, so ReadSettings's own rejections lead to
   // recovery; any other exception type propagates unchanged.
   if(!(error is IOException||error is ArgumentException||error is InvalidOperationException||error is CryptographicException||error is FormatException))throw;
   Settings recovered;try{recovered=ReadSettings(backup);}catch{throw new InvalidDataException("账号配置无法读取，已保留原文件。请联系支持人员恢复 settings.json 或其 .bak 备份；不要删除 data 文件夹。",error);}
   // The backup is copied rather than moved so the .bak stays in place; the random suffix keeps
   // the non-overwriting copy from colliding with an earlier recovery file.
   string recoveryPath=path+".recovery-"+Guid.NewGuid().ToString("N");File.Copy(backup,recoveryPath,false);
   // File.Replace keeps the unreadable original under a unique .damaged- name instead of deleting
   // it.
   if(File.Exists(path))File.Replace(recoveryPath,path,path+".damaged-"+Guid.NewGuid().ToString("N"));else File.Move(recoveryPath,path);
   Log("Settings recovered from validated backup; original preserved");return recovered;
  }
 }
 private static Settings ReadSettings(string path){
  if(new FileInfo(path).Length>2097152)throw new InvalidDataException("配置文件过大");
  // At most 30 stocks; a JSON null or a missing stocks list counts as damage.
  Settings s=Json.Deserialize<Settings>(File.ReadAllText(path));if(s==null||s.stocks==null||s.stocks.Count>30)throw new InvalidDataException("配置损坏；请从settings.json.bak恢复");
  // Symbols are normalized before the duplicate check, so "600519" and "SH600519" collide. Names
  // are capped at 24 characters and default to the symbol when null.
  var symbols=new HashSet<string>();foreach(var item in s.stocks){if(item==null)throw new InvalidDataException("股票配置损坏");item.symbol=Normalize(item.symbol);if(!symbols.Add(item.symbol))throw new InvalidDataException("重复股票配置");item.name=(item.name??item.symbol).Substring(0,Math.Min(24,(item.name??item.symbol).Length));}
  // The decrypted values are discarded; each call only proves the stored ciphertext still decrypts
  // for this user, otherwise the exception triggers backup recovery.
  Unprotect(s.protectedToken);Unprotect(s.protectedRegistrationKey);Unprotect(s.protectedNewsToken);
  // Once a customer id or registration key is present, deviceId must be 16–80 letters, digits or
  // hyphens.
  if((!string.IsNullOrEmpty(s.customerId)||!string.IsNullOrEmpty(s.protectedRegistrationKey))&&!Regex.IsMatch(s.deviceId??"","^[A-Za-z0-9-]{16,80}$"))throw new InvalidDataException("账号设备标识损坏");
  // For example, a stored 10 becomes 30 and 5000 becomes 3600.
  if(!string.IsNullOrEmpty(s.endpoint))Endpoint(s.endpoint);s.refreshSeconds=Math.Max(30,Math.Min(3600,s.refreshSeconds));return s;
 }
 /// <summary>
 /// A missing or null key gives an empty array. Anything that is not a JSON array (object[] from
 /// JavaScriptSerializer) or that holds more than limit items throws.
 /// </summary>
 public static object[] Array(IDictionary<string,object> d,string k,int limit){object v;if(!d.TryGetValue(k,out v)||v==null)return new object[0];var a=v as object[];if(a==null||a.Length>limit)throw new InvalidDataException(k+" 数据格式或数量不正确");return a;}
 /// <summary>
 /// The text must end in Z or an explicit ±hh:mm offset, so "2026-01-01T00:00:00" is rejected.
 /// Times more than five minutes ahead of the local clock are rejected as well.
 /// </summary>
 public static DateTimeOffset Time(string text){DateTimeOffset parsed;if(!Regex.IsMatch(text??"","(Z|[+-]\\d\\d:\\d\\d)$")||!DateTimeOffset.TryParse(text,out parsed)||parsed>DateTimeOffset.UtcNow.AddMinutes(5))throw new InvalidDataException("缺少有效的数据时间或时区");return parsed;}
 /// <summary>
 /// Parses with the invariant culture, so "1,5" does not read as 1.5. The value must be finite and
 /// in (0, 1e9]; zero, negatives and NaN all throw.
 /// </summary>
 public static double Number(IDictionary<string,object> d,string k){object raw;double value;if(!d.TryGetValue(k,out raw)||raw==null||!double.TryParse(Convert.ToString(raw,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<=0||value>1000000000)throw new InvalidDataException("无效行情数值："+k);return value;}
 /// <summary>
 /// Validates a market snapshot: schema 1, a source of 1–120 characters, an asOf time and a
 /// non-negative delayMinutes. Quotes, news and events are each capped at 100 and optional. Quote
 /// symbols are written back normalized into the returned dictionary.
 /// </summary>
 public static IDictionary<string,object> Snapshot(string text){
  var root=Json.DeserializeObject(text) as IDictionary<string,object>;if(root==null||Integer(root,"schemaVersion",0)!=1||string.IsNullOrWhiteSpace(Text(root,"source"))||Text(root,"source").Length>120)throw new InvalidDataException("接口未返回schemaVersion=1和有效来源");Time(Text(root,"asOf"));
  if(Integer(root,"delayMinutes",-1)<0)throw new InvalidDataException("接口未注明数据延时");var symbols=new HashSet<string>();
  // Each series point is wrapped in a one-entry dictionary so that Number's range checks apply to
  // it; a series may hold up to 500 points.
  foreach(var item in Array(root,"quotes",100)){var q=item as IDictionary<string,object>;if(q==null)throw new InvalidDataException("行情结构错误");var symbol=Normalize(Text(q,"symbol"));if(!symbols.Add(symbol))throw new InvalidDataException("重复行情");q["symbol"]=symbol;Number(q,"price");Number(q,"previousClose");Time(Text(q,"asOf"));foreach(var point in Array(q,"series",500))Number(new Dictionary<string,object>{{"point",point}},"point");}
  foreach(var item in Array(root,"news",100)){var n=item as IDictionary<string,object>;if(n==null||string.IsNullOrWhiteSpace(Text(n,"title"))||Text(n,"title").Length>500||string.IsNullOrWhiteSpace(Text(n,"source")))throw new InvalidDataException("资讯缺少标题或来源");Time(Text(n,"publishedAt"));Uri link;if(!Uri.TryCreate(Text(n,"url"),UriKind.Absolute,out link)||link.Scheme!="https"||!string.IsNullOrEmpty(link.UserInfo))throw new InvalidDataException("资讯链接必须使用HTTPS");}
  foreach(var item in Array(root,"events",100)){var e=item as IDictionary<string,object>;DateTime day;if(e==null||string.IsNullOrWhiteSpace(Text(e,"title"))||Text(e,"title").Length>500||string.IsNullOrWhiteSpace(Text(e,"source"))||!DateTime.TryParseExact(Text(e,"date"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out day))throw new InvalidDataException("事件缺少有效标题、日期或来源");}
  return root;
 }
 /// <summary>
 /// Validates the news feed: schema 1, a generatedAt time, and up to 100 events with unique ids of
 /// "news-" followed by 24 lowercase hex digits. It throws on the first invalid event.
 /// </summary>
 public static IDictionary<string,object> NewsSnapshot(string text){
  var root=Json.DeserializeObject(text) as IDictionary<string,object>;if(root==null||Integer(root,"schemaVersion",0)!=1)throw new InvalidDataException("资讯版本无效");Time(Text(root,"generatedAt"));var ids=new HashSet<string>();
  foreach(var item in Array(root,"events",100)){var e=item as IDictionary<string,object>;if(e==null||!Regex.IsMatch(Text(e,"id"),"^news-[a-f0-9]{24}$")||!ids.Add(Text(e,"id"))||string.IsNullOrWhiteSpace(Text(e,"title"))||Text(e,"title").Length>500||string.IsNullOrWhiteSpace(Text(e,"source")))throw new InvalidDataException("资讯缺少有效标题、来源或唯一标识");
   // Events with precision "period" are statistics rather than timestamped items. They need a
   // measurement whose unit matches the fixed text, whose periodEnd equals the event date, and
   // whose value passes Number.
   if(Text(e,"precision")!="period")Time(Text(e,"publishedAt"));
   else{var m=e.ContainsKey("measurement")?e["measurement"] as IDictionary<string,object>:null;if(m==null||Text(m,"unit")!="千桶"||Text(m,"periodEnd")!=Text(e,"date"))throw new InvalidDataException("能源统计字段无效");Number(m,"value");}
   DateTime day;if(!DateTime.TryParseExact(Text(e,"date"),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out day))throw new InvalidDataException("资讯日期无效");
   if(!new[]{"asia","north","europe","middle","africa","south","oceania","unknown"}.Contains(Text(e,"region"))||!new[]{"政策","产业","能源","供应链"}.Contains(Text(e,"category")))throw new InvalidDataException("资讯分类无效");
   // Endpoint would accept a loopback HTTP link, so the explicit scheme check narrows article
   // links to HTTPS. Each event may list up to 20 sources, each with a name and an HTTPS URL.
   var url=Endpoint(Text(e,"url"));if(url.Scheme!="https")throw new InvalidDataException("资讯原文必须使用HTTPS");foreach(var source in Array(e,"sources",20)){var sourceItem=source as IDictionary<string,object>;if(sourceItem==null||string.IsNullOrWhiteSpace(Text(sourceItem,"name"))||Endpoint(Text(sourceItem,"url")).Scheme!="https")throw new InvalidDataException("资讯原文来源无效");}}
  // Top-level sources are only checked for being an array of at most 20 items.
  Array(root,"sources",20);return root;
 }
 /// <summary>
 /// Exposes token state only as booleans, so no ciphertext reaches the UI; newsConfigured is
 /// derived from the stored token, not from the stored flag.
 /// </summary>
 public static object PublicSettings(Settings s){return new{stocks=s.stocks,endpoint=s.endpoint,newsEndpoint=s.newsEndpoint,newsFormat=s.newsFormat,newsConfigured=!string.IsNullOrEmpty(s.protectedNewsToken),tokenConfigured=!string.IsNullOrEmpty(s.protectedToken),refreshSeconds=s.refreshSeconds};}

 /// <summary>
 /// Once the log passes 1 MiB it is renamed with a local timestamp and a new file is started. Every
 /// error is swallowed, so logging can never fail the caller.
 /// </summary>
 public static void Log(string message){try{string path=Path.Combine(DirectoryPath,"app.log");if(File.Exists(path)&&new FileInfo(path).Length>1048576)File.Move(path,Path.Combine(DirectoryPath,"app-"+DateTime.Now.ToString("yyyyMMddHHmmss")+".log"));File.AppendAllText(path,DateTimeOffset.Now.ToString("o")+" "+message+Environment.NewLine);}catch{}}
 /// <summary>
 /// Each check throws an Exception named after the check on its first failure. Only a fully passing
 /// run writes self-test.json with the count and names of the checks.
 /// </summary>
 public static void SelfTest(){
  var checks=new List<string>();Action<bool,string> ok=(c,n)=>{if(!c)throw new Exception(n);checks.Add(n);};
  ok(Normalize("600519")=="SH600519","SH normalization");ok(Normalize("000001.sz")=="SZ000001","suffix normalization");ok(Normalize("920001")=="BJ920001","BJ normalization");bool threw=false;try{Normalize("x<script>");}catch{threw=true;}ok(threw,"invalid symbol rejected");
  threw=false;try{Endpoint("http://example.com/feed");}catch{threw=true;}ok(threw,"insecure remote endpoint rejected");ok(Endpoint("http://127.0.0.1:8765/feed").IsLoopback,"local fixture allowed");
  ok(Unprotect(Protect("self-test-token"))=="self-test-token","DPAPI round trip");ok(!Json.Serialize(PublicSettings(new Settings{protectedToken="secret"})).Contains("secret"),"secret not sent to UI");
  threw=false;try{Snapshot("{\"schemaVersion\":1}");}catch{threw=true;}ok(threw,"missing provenance rejected");
  string fixture="{\"schemaVersion\":1,\"source\":\"LOCAL TEST\",\"asOf\":\"2026-01-01T00:00:00Z\",\"delayMinutes\":15,\"quotes\":[{\"symbol\":\"SH600519\",\"price\":100,\"previousClose\":90,\"asOf\":\"2026-01-01T00:00:00Z\",\"series\":[90,100]}]}";ok(Snapshot(fixture)!=null,"valid fixture accepted");
  threw=false;try{Snapshot(fixture.Replace("\"price\":100","\"price\":-1"));}catch{threw=true;}ok(threw,"negative quote rejected");
  threw=false;try{Time("2026-01-01T00:00:00");}catch{threw=true;}ok(threw,"timezone required");threw=false;try{Time("2099-01-01T00:00:00Z");}catch{threw=true;}ok(threw,"future data rejected");
  string original=DirectoryPath;
  try{
   // The persistence checks swap DirectoryPath to a subfolder so the real settings.json is not
   // overwritten; the finally block restores it even when a check throws.
   DirectoryPath=Path.Combine(original,"persistence-test");Directory.CreateDirectory(DirectoryPath);
   var saved=new Settings();saved.stocks.Clear();saved.stocks.Add(new Stock{symbol="SZ300750",name="宁德时代"});Atomic("settings.json",Json.Serialize(saved));
   var loaded=Load();ok(loaded.stocks.Count==1&&loaded.stocks[0].symbol=="SZ300750","watchlist survives disk reload");
   // An empty watchlist must load back as empty, not be replaced by the constructor defaults.
   saved.stocks.Clear();Atomic("settings.json",Json.Serialize(saved));ok(Load().stocks.Count==0,"empty watchlist survives disk reload");
  }finally{DirectoryPath=original;}
  Atomic("self-test.json",Json.Serialize(new{passed=checks.Count,checks=checks}));
 }
}
/// <summary>
/// -16 and -20 are the GWL_STYLE and GWL_EXSTYLE indexes used with GetWindowLong and SetWindowLong
/// below.
/// </summary>
internal static class DesktopHost {
 internal delegate bool EnumProc(IntPtr h,IntPtr p);
 [StructLayout(LayoutKind.Sequential)]internal struct RECT{public int Left,Top,Right,Bottom;}
 [StructLayout(LayoutKind.Sequential)]internal struct POINT{public int X,Y;}
 [DllImport("user32.dll",EntryPoint="FindWindow",CharSet=CharSet.Unicode)]internal static extern IntPtr FindWindow(string c,string n);
 [DllImport("user32.dll",EntryPoint="FindWindowEx",CharSet=CharSet.Unicode)]internal static extern IntPtr FindWindowEx(IntPtr p,IntPtr a,string c,string n);
 [DllImport("user32.dll",EntryPoint="EnumWindows")]internal static extern bool EnumWindows(EnumProc cb,IntPtr p);
 [DllImport("user32.dll",EntryPoint="SendMessageTimeout")]internal static extern IntPtr SendMessageTimeout(IntPtr h,uint m,IntPtr w,IntPtr l,uint f,uint t,out IntPtr r);
 [DllImport("user32.dll",SetLastError=true)]internal static extern IntPtr SetParent(IntPtr c,IntPtr p);
 [DllImport("user32.dll")]internal static extern IntPtr GetParent(IntPtr h);
 [DllImport("user32.dll")]internal static extern bool IsWindow(IntPtr h);
 [DllImport("user32.dll")]internal static extern int GetWindowLong(IntPtr h,int i);
 [DllImport("user32.dll")]internal static extern int SetWindowLong(IntPtr h,int i,int v);
 [DllImport("user32.dll")]internal static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
 [DllImport("user32.dll")]internal static extern bool GetWindowRect(IntPtr h,out RECT r);
 [DllImport("user32.dll")]internal static extern bool ScreenToClient(IntPtr h,ref POINT p);
 [DllImport("user32.dll")]internal static extern IntPtr GetForegroundWindow();
 [DllImport("user32.dll")]internal static extern bool SetForegroundWindow(IntPtr h);
 [DllImport("user32.dll",EntryPoint="GetClassName",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h,StringBuilder b,int c);
 [DllImport("user32.dll",SetLastError=true)]internal static extern bool RegisterHotKey(IntPtr h,int id,uint mod,uint key);
 [DllImport("user32.dll")]internal static extern bool UnregisterHotKey(IntPtr h,int id);
 [DllImport("user32.dll")]internal static extern bool SetProcessDPIAware();
 [DllImport("user32.dll")]internal static extern bool ShowWindow(IntPtr h,int cmd);
 [DllImport("user32.dll",SetLastError=true)]static extern bool SetLayeredWindowAttributes(IntPtr h,uint color,byte alpha,uint flags);
 [DllImport("user32.dll")]static extern bool IsWindowVisible(IntPtr h);
 /// <summary>
 /// Class names longer than 127 characters are truncated.
 /// </summary>
 internal static string Class(IntPtr h){var b=new StringBuilder(128);GetClassName(h,b,128);return b.ToString();}
 /// <summary>
 /// Sends a message to Progman and then looks for the window that hosts the wallpaper. Progman
 /// itself is returned when it holds both SHELLDLL_DefView and WorkerW children. Otherwise a
 /// WorkerW is searched for, and IntPtr.Zero is returned when Progman is missing or no WorkerW is
 /// found.
 /// </summary>
 internal static IntPtr FindDesktop(){
  IntPtr p=FindWindow("Progman",null);if(p==IntPtr.Zero)return IntPtr.Zero;IntPtr ignored;SendMessageTimeout(p,0x0000052C,new IntPtr(0xD),IntPtr.Zero,2,1000,out ignored);SendMessageTimeout(p,0x0000052C,new IntPtr(0xD),new IntPtr(1),2,1000,out ignored);
  if(FindWindowEx(p,IntPtr.Zero,"SHELLDLL_DefView",null)!=IntPtr.Zero&&FindWindowEx(p,IntPtr.Zero,"WorkerW",null)!=IntPtr.Zero)return p;
  // FindWindowEx with a zero parent searches the top-level windows that follow top, so this picks
  // the WorkerW after the window holding the icon view. A later match overwrites an earlier one.
  IntPtr target=IntPtr.Zero;EnumWindows((top,param)=>{if(FindWindowEx(top,IntPtr.Zero,"SHELLDLL_DefView",null)!=IntPtr.Zero){IntPtr child=FindWindowEx(IntPtr.Zero,top,"WorkerW",null);if(child!=IntPtr.Zero)target=child;}return true;},IntPtr.Zero);
  if(target==IntPtr.Zero)target=FindWindowEx(p,IntPtr.Zero,"WorkerW",null);return target;
 }
 /// <summary>
 /// Every failure throws InvalidOperationException and may leave the form partly changed, so Detach
 /// is the way back. On success it returns the host window.
 /// </summary>
 internal static IntPtr Attach(Form form){
  IntPtr desktop=FindDesktop();if(desktop==IntPtr.Zero)throw new InvalidOperationException("未找到Windows桌面背景层，已切换为窗口模式");
  // Clears WS_POPUP and sets WS_CHILD before reparenting, as SetParent expects for a child window.
  int style=GetWindowLong(form.Handle,-16);SetWindowLong(form.Handle,-16,(style&~(1<<31))|0x40000000);
  SetParent(form.Handle,desktop);if(GetParent(form.Handle)!=desktop)throw new InvalidOperationException("桌面附着失败，已切换为窗口模式");
  // Adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW and removes WS_EX_APPWINDOW, which keeps the window
  // from taking focus or showing a taskbar button.
  int exStyle=GetWindowLong(form.Handle,-20);SetWindowLong(form.Handle,-20,(exStyle|0x08000000|0x00000080)&~0x00040000);
  // Attach above the desktop image but below the native icon/selection layer.
  IntPtr icons=Class(desktop)=="Progman"?FindWindowEx(desktop,IntPtr.Zero,"SHELLDLL_DefView",null):IntPtr.Zero;
  if(icons!=IntPtr.Zero)
  {
   // WS_EX_LAYERED with LWA_ALPHA at 255 leaves the window fully opaque while letting it be
   // composited under the icon layer.
   SetWindowLong(form.Handle,-20,GetWindowLong(form.Handle,-20)|0x00080000);
   if(!SetLayeredWindowAttributes(form.Handle,0,255,2))throw new InvalidOperationException("桌面合成设置失败，已切换为窗口模式");
  }
  // The primary screen's bounds are converted to the host's client coordinates, so a host at
  // screen offset (-1920,0) gives child position (1920,0).
  Rectangle b=Screen.PrimaryScreen.Bounds;POINT p=new POINT{X=b.X,Y=b.Y};ScreenToClient(desktop,ref p);
  // With icons set, the form is inserted just below the icon view; with IntPtr.Zero it goes to the
  // top of the host's children. The flags are no-activate, frame-changed and show.
  if(!SetWindowPos(form.Handle,icons,p.X,p.Y,b.Width,b.Height,0x0010|0x20|0x40))throw new InvalidOperationException("桌面窗口布局失败，已切换为窗口模式");RECT placed;GetWindowRect(form.Handle,out placed);
  Data.Log("Desktop placement host="+Class(desktop)+" icons="+icons+" visible="+IsWindowVisible(form.Handle)+" bounds="+placed.Left+","+placed.Top+","+placed.Right+","+placed.Bottom);return desktop;
 }
 /// <summary>
 /// Reverses Attach: no parent, WS_POPUP instead of WS_CHILD, the layered, no-activate and
 /// tool-window bits cleared and WS_EX_APPWINDOW restored.
 /// </summary>
 internal static void Detach(Form form,bool full){SetParent(form.Handle,IntPtr.Zero);SetWindowLong(form.Handle,-16,(GetWindowLong(form.Handle,-16)&~0x40000000)|unchecked((int)0x80000000));
  SetWindowLong(form.Handle,-20,(GetWindowLong(form.Handle,-20)&~((1<<27)|0x00080000|0x00000080))|0x00040000);
  // full fills the work area. Otherwise the window is inset 40 px and capped at 1440×900, so a
  // 1920×1040 work area gives 1440×900 at (40,40).
  Rectangle w=Screen.PrimaryScreen.WorkingArea;if(full)SetWindowPos(form.Handle,IntPtr.Zero,w.X,w.Y,w.Width,w.Height,0x20|0x40);else SetWindowPos(form.Handle,IntPtr.Zero,w.X+40,w.Y+40,Math.Min(1440,w.Width-80),Math.Min(900,w.Height-80),0x20|0x40);
  // ShowWindow 9 is SW_RESTORE, which un-minimizes the window before it is brought to the
  // foreground.
  ShowWindow(form.Handle,9);SetForegroundWindow(form.Handle);}
 /// <summary>
 /// True only when another foreground window, not the desktop host classes, covers the whole
 /// primary screen; failing to read its rectangle counts as false.
 /// </summary>
 internal static bool OtherFullscreen(IntPtr own){IntPtr h=GetForegroundWindow();if(h==IntPtr.Zero||h==own||Class(h)=="Progman"||Class(h)=="WorkerW")return false;RECT r;if(!GetWindowRect(h,out r))return false;Rectangle b=Screen.PrimaryScreen.Bounds;return r.Left<=b.Left&&r.Top<=b.Top&&r.Right>=b.Right&&r.Bottom>=b.Bottom;}
}
internal sealed class CommandWindow:NativeWindow,IDisposable{
 readonly Action toggle;public string Shortcut="";
 public static string Caption{get{return "DalnonoWallpaper.Command."+Environment.UserName;}}
 /// <summary>
 /// Parent -3 is HWND_MESSAGE, so this is a message-only window; its per-user caption lets another
 /// instance find and signal it. Mono can't make a window under HWND_MESSAGE, so off Windows it has no parent.
 /// </summary>
 public CommandWindow(Action toggle){this.toggle=toggle;CreateHandle(new CreateParams{Caption=Caption,Parent=Environment.OSVersion.Platform==PlatformID.Win32NT?new IntPtr(-3):IntPtr.Zero});
  // 0x4000 is MOD_NOREPEAT, so holding the keys down does not repeat the toggle.
  const uint Ctrl=0x0002,Alt=0x0001,Modifiers=0x4000|Ctrl|Alt,W=0x57,F10=0x79,F9=0x78;
  uint[] keys={W,F10,F9};string[] names={"Ctrl+Alt+W","Ctrl+Alt+F10","Ctrl+Alt+F9"};
  // The candidates are tried in order under the same id 1 until one registers; if all fail,
  // Shortcut stays "" and each failure is logged with its Win32 error code.
  for(int i=0;i<keys.Length;i++){if(DesktopHost.RegisterHotKey(Handle,1,Modifiers,keys[i])){Shortcut=names[i];break;}Data.Log("Hotkey registration error="+Marshal.GetLastWin32Error()+" candidate="+names[i]);}}
 /// <summary>
 /// 0x0312 is WM_HOTKEY and 0x8001 is WM_APP+1; both run the toggle and skip default handling.
 /// </summary>
 protected override void WndProc(ref Message m){if(m.Msg==0x0312||m.Msg==0x8001){toggle();return;}base.WndProc(ref m);}
 // Mono's DestroyHandle takes every window for a control's and throws on this one, so off Windows the
 // handle is only released.
 public void Dispose(){DesktopHost.UnregisterHotKey(Handle,1);if(Environment.OSVersion.Platform==PlatformID.Win32NT)DestroyHandle();else ReleaseHandle();}
}
}
