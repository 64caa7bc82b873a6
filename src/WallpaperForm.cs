/*
 * Hosts a borderless WebView2 window that either sits under the desktop host as a wallpaper or
 * stands as a normal interactive window, and feeds a local HTML page with quotes, news and account
 * state. A 3-second timer keeps the window attached, pauses refreshing while another app is
 * fullscreen, and starts feed and news fetches once their due times pass. The page sends JSON web
 * messages that Message dispatches, and state changes end in Broadcast, which pushes one full
 * state object back. A shared generation counter lets settings and account changes discard the
 * results of HTTP requests that are still in flight.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalnono {
  /// <summary>
  /// Closing this form runs Shutdown, which tears down the timer, tray icon, HTTP client and web
  /// view.
  /// </summary>
  internal sealed class WallpaperForm:Form {
    private readonly string root;
    private readonly bool startWindow;
    private readonly WebView2 web=new WebView2();
    private readonly NotifyIcon tray=new NotifyIcon();
    /// <summary>
    /// Drives Tick every 3 seconds; actual fetches are gated by nextFetch and nextNews, not by this
    /// interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick=new System.Windows.Forms.Timer{Interval=3000};
    private readonly HttpClient http;
    private Settings settings;
    /// <summary>
    /// Last feed payload accepted by Data.Snapshot; a failed fetch leaves it in place so the page
    /// keeps the previous data.
    /// </summary>
    private object snapshot;
    /// <summary>
    /// status takes the values unconfigured, loading, connected, offline or unauthorized, and is
    /// sent to the page together with error.
    /// </summary>
    private string status="unconfigured"; private string error="";
    /// <summary>
    /// ready turns true after the first successful navigation, and until then Broadcast and Toast
    /// post nothing; closing stops all later posts and refreshes.
    /// </summary>
    private bool interactive; private bool ready; private bool closing;
    /// <summary>
    /// busy prevents overlapping feed requests; autoPause records that a fullscreen app was
    /// detected while in wallpaper mode.
    /// </summary>
    private bool manualPause; private bool autoPause; private bool busy;
    /// <summary>
    /// desktop is the host window returned by DesktopHost.Attach; generation is bumped whenever the
    /// endpoint or credentials change, and each request compares its captured value before storing
    /// results.
    /// </summary>
    private IntPtr desktop; private DateTime nextFetch=DateTime.MinValue; private int generation;
    /// <summary>
    /// Cancelled by the settings action, activation, plan address changes and Shutdown; RefreshFeed
    /// creates and disposes it.
    /// </summary>
    private CancellationTokenSource request;
    private bool HotkeyAvailable; private CommandWindow commands; private Form desktopControl;
    private object newsSnapshot; private string newsStatus="unconfigured";private string newsError="";
    /// <summary>
    /// nextNews is set 60 seconds ahead on each news attempt, independent of refreshSeconds.
    /// </summary>
    private bool newsBusy; private DateTime nextNews=DateTime.MinValue; private CancellationTokenSource newsRequest;
    /// <summary>
    /// activating and billingBusy reject a second activation or billing operation while one is
    /// still awaiting the server.
    /// </summary>
    private bool activating;
    private bool billingBusy;

    /// <summary>
    /// Lazily creates a small topmost tool window with one button that enters interactive mode,
    /// then re-anchors it 16 pixels in from the bottom-right corner of the primary working area on
    /// every call, so display changes move it as well.
    /// </summary>
    private void UpdateDesktopControl() {
      if (closing) return;
      if (desktopControl==null) {
        desktopControl=new DesktopControlForm{Text="观市桌面操作入口",FormBorderStyle=FormBorderStyle.FixedToolWindow,ShowInTaskbar=false,TopMost=true,StartPosition=FormStartPosition.Manual,ClientSize=new Size(174,40),MaximizeBox=false,MinimizeBox=false,ControlBox=false};
        var b=new Button{Text="点击操作观市桌面",Dock=DockStyle.Fill,AccessibleName="进入观市桌面交互"};
        b.Click+=delegate { EnterInteractive(); }; desktopControl.Controls.Add(b);
      }
      var work=Screen.PrimaryScreen.WorkingArea;
      desktopControl.Location=new Point(work.Right-desktopControl.Width-16,work.Bottom-desktopControl.Height-16);
      // The button is only needed in wallpaper mode, so it is hidden while interactive or while a
      // fullscreen app has paused the wallpaper.
      if (interactive || autoPause) { if (desktopControl.Visible) desktopControl.Hide(); return; }
      if (!desktopControl.Visible) desktopControl.Show();
    }

    /// <summary>
    /// Only builds objects and reads configuration; WebView2 setup waits for Shown because it runs
    /// asynchronously and needs the window handle.
    /// </summary>
    public WallpaperForm(string root,bool window) {
      this.root=root;
      startWindow=window;
      Text="观市 · 全球财经桌面";
      FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=true;
      BackColor=Color.FromArgb(8,15,25);
      Bounds=Screen.PrimaryScreen.Bounds;
      settings=Data.Load();
      // A packaged news endpoint is used only if the user never saved news settings; saving sets
      // newsConfigured, so an endpoint the user cleared is not restored on the next start.
      if (!settings.newsConfigured && string.IsNullOrEmpty(settings.newsEndpoint) && File.Exists(Path.Combine(root,"news-publisher.json"))) {
        try {
          var cfg=Data.Json.DeserializeObject(File.ReadAllText(Path.Combine(root,"news-publisher.json"))) as System.Collections.Generic.IDictionary<string,object>;
          var ep=Data.Endpoint(Data.Text(cfg,"newsEndpoint"));
          if (!ep.AbsolutePath.EndsWith("/v1/news",StringComparison.Ordinal)||ep.Query.Length>0) throw new InvalidDataException();
          settings.newsEndpoint=ep.AbsoluteUri;
        } catch { newsError="资讯服务配置无效"; }
      }
      if (string.IsNullOrEmpty(settings.endpoint) && File.Exists(Path.Combine(root,"publisher.json"))) {
        try {
          var cfg=Data.Json.DeserializeObject(File.ReadAllText(Path.Combine(root,"publisher.json"))) as System.Collections.Generic.IDictionary<string,object>;
          var ep=Data.Endpoint(Data.Text(cfg,"serviceEndpoint"));
          // The packaged feed address must also be https, end in /v1/feed and carry no query; any
          // failure, including missing or malformed JSON, leaves endpoint empty and shows the
          // error.
          if (ep.Scheme!="https" || ep.Query.Length>0 || !ep.AbsolutePath.EndsWith("/v1/feed",StringComparison.Ordinal)) throw new InvalidDataException();
          settings.endpoint=ep.AbsoluteUri;
        } catch { error="发行配置无效，请联系运营方获取完整软件包"; Data.Log("Publisher configuration invalid"); }
      }
      // The device id is sent as X-Device-Id and in account calls; anything outside 16–80 letters,
      // digits or hyphens is replaced by a new GUID string (36 characters, which fits) and saved
      // at once.
      if (!Regex.IsMatch(settings.deviceId ?? "","^[A-Za-z0-9-]{16,80}$")) { settings.deviceId=Guid.NewGuid().ToString(); Data.Atomic("settings.json",Data.Json.Serialize(settings)); }
      // Process-wide ServicePointManager setting that selects TLS 1.2 for the HTTP calls made
      // below.
      System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
      // With redirects off, a 3xx answer is a non-success status and goes down the error paths
      // instead of being followed.
      var handler=new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=System.Net.DecompressionMethods.GZip|System.Net.DecompressionMethods.Deflate};
      http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(10)};
      http.DefaultRequestHeaders.UserAgent.ParseAdd("DalnonoDesktop/0.7.0");
      web.Dock=DockStyle.Fill; Controls.Add(web);

      var menu=new ContextMenuStrip();
      menu.Items.Add("进入 / 退出交互",null,delegate { Toggle(); });
      menu.Items.Add("暂停 / 恢复刷新",null,delegate { manualPause=!manualPause; Broadcast(); });
      menu.Items.Add("退出并恢复桌面",null,delegate { Close(); });
      tray.Text="观市桌面 · 双击进入交互"; tray.Icon=SystemIcons.Application; tray.ContextMenuStrip=menu; tray.Visible=true;
      tray.DoubleClick+=delegate { Toggle(); };

      // Init runs once the window is shown; both Init and Tick catch their own exceptions, so
      // nothing escapes these async event handlers.
      Shown+=async delegate { await Init(); };
      FormClosing+=delegate { Shutdown(); };
      tick.Tick+=async delegate { await Tick(); };
      // Static event; Shutdown removes the handler again so the closed form is no longer
      // referenced by it.
      SystemEvents.DisplaySettingsChanged+=new EventHandler(DisplayChanged);
    }

    /// <summary>
    /// Order matters: the environment and CoreWebView2 must exist before settings, handlers and
    /// navigation, the mode is chosen after the page source is set, and the first fetches run last.
    /// </summary>
    private async Task Init() {
        try {
          var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Data.DirectoryPath,"webview"));
          await web.EnsureCoreWebView2Async(env);
          web.CoreWebView2.SetVirtualHostNameToFolderMapping("dalnono.local",Path.Combine(root,"ui"),CoreWebView2HostResourceAccessKind.DenyCors);
          var s=web.CoreWebView2.Settings;
          s.AreDefaultContextMenusEnabled=false; s.AreDevToolsEnabled=false; s.IsStatusBarEnabled=false; s.AreBrowserAcceleratorKeysEnabled=false; s.IsZoomControlEnabled=false;
          // Permissions, downloads and popups are all refused; marking NewWindowRequested as
          // handled without supplying a window drops the popup.
          web.CoreWebView2.PermissionRequested+=delegate(object o,CoreWebView2PermissionRequestedEventArgs e) { e.State=CoreWebView2PermissionState.Deny; };
          web.CoreWebView2.DownloadStarting+=delegate(object o,CoreWebView2DownloadStartingEventArgs e) { e.Cancel=true; };
          web.CoreWebView2.NewWindowRequested+=delegate(object o,CoreWebView2NewWindowRequestedEventArgs e) { e.Handled=true; };
          web.CoreWebView2.NavigationStarting+=delegate(object o,CoreWebView2NavigationStartingEventArgs e) {
            if (!e.Uri.StartsWith("https://dalnono.local/",StringComparison.Ordinal)) e.Cancel=true;
          };
          web.CoreWebView2.WebMessageReceived+=Web_Message;
          // Only a successful load sets ready; the page's own "ready" message also triggers
          // Broadcast, so whichever comes later delivers the first state.
          web.CoreWebView2.NavigationCompleted+=delegate(object o,CoreWebView2NavigationCompletedEventArgs e) { if (e.IsSuccess) { ready=true; Broadcast(); } };
          web.CoreWebView2.ProcessFailed+=delegate { error="界面进程意外停止，请从托盘退出后重启"; Data.Log("WebView process failed"); tray.ShowBalloonTip(7000,"观市桌面",error,ToolTipIcon.Warning); };
          web.Source=new Uri("https://dalnono.local/index.html");
          // An empty Shortcut means the hotkey is unavailable, and the tray double-click becomes
          // the way in.
          commands=new CommandWindow(Toggle); HotkeyAvailable=commands.Shortcut.Length>0;
          if (startWindow) EnterInteractive(); else Attach();
          tick.Start();
          Data.Log("Startup mode="+(interactive?"interactive":"wallpaper")+" parent="+desktop+" hotkey="+HotkeyAvailable);
          tray.ShowBalloonTip(5000,"观市桌面已启动",HotkeyAvailable?commands.Shortcut+" 进入交互，Esc 返回壁纸。右下角托盘可退出。":"快捷键不可用，双击托盘图标进入交互。",ToolTipIcon.Info);
          // Both fetches run one after the other at startup, without waiting for the timer; each
          // sets its own next due time.
          await RefreshFeed();
          await RefreshNews();
        } catch (Exception e) { Data.Log("WebView init: "+e.GetType().Name); MessageBox.Show("无法启动桌面界面。请确认已安装 Microsoft Edge WebView2 Runtime，且软件完整解压。\n\n"+e.Message,"观市桌面"); Close(); }
    }

    /// <summary>
    /// After a display change, wallpaper mode attaches again, which also re-places the control
    /// button; BeginInvoke runs this on the thread that owns the form.
    /// </summary>
    private void DisplayChanged(object sender,EventArgs e) {
      if (closing || !IsHandleCreated) return;
      BeginInvoke(new Action(delegate { if (!interactive) Attach(); }));
    }

    /// <summary>
    /// Reparents the form under the desktop host; if that throws, the message becomes the visible
    /// error and the form falls back to interactive mode.
    /// </summary>
    private void Attach() {
      try { desktop=DesktopHost.Attach(this); interactive=false; Data.Log("Wallpaper attached parent="+desktop+" verified="+(DesktopHost.GetParent(Handle)==desktop)); }
      catch (Exception e) { error=e.Message; Data.Log("Wallpaper fallback: "+e.Message); EnterInteractive(); }
      UpdateDesktopControl();
      Broadcast();
    }

    /// <summary>
    /// autoPause is cleared here because the fullscreen check in Tick only runs in wallpaper mode
    /// and would not reset it otherwise.
    /// </summary>
    private void EnterInteractive() {
      DesktopHost.Detach(this,!startWindow);
      interactive=true; autoPause=false; UpdateDesktopControl(); web.Focus(); Broadcast();
      Data.Log("Interactive entered");
    }

    private void Toggle() { if (!closing) { if (interactive) Attach(); else EnterInteractive(); } }

    /// <summary>
    /// 0x0312 is the Win32 WM_HOTKEY message, and 0x8001 lies in the WM_APP range for private
    /// messages; both toggle the mode and are not passed on.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg==0x0312 || m.Msg==0x8001) { Toggle(); return; }
      base.WndProc(ref m);
    }

    /// <summary>
    /// Repairs the desktop attachment, tracks fullscreen pausing, then starts any refresh that is
    /// due; exceptions are only logged, so the timer keeps running.
    /// </summary>
    private async Task Tick() {
        try {
          if (closing) return;
          // Attaches again when the stored host window no longer exists or the form's parent is no
          // longer that window.
          if (!interactive && (!DesktopHost.IsWindow(desktop) || DesktopHost.GetParent(Handle)!=desktop)) Attach();
          bool full=!interactive && DesktopHost.OtherFullscreen(Handle);
          // Broadcasts only when the state changes, so the page is not flooded on every tick.
          if (autoPause!=full) { autoPause=full; UpdateDesktopControl(); Broadcast(); }
          // Manual and automatic pause both stop fetching here; nothing is fetched until the pause
          // lifts and the due time has passed.
          if (!manualPause && !autoPause && DateTime.UtcNow>=nextFetch) await RefreshFeed();
          if (!manualPause && !autoPause && DateTime.UtcNow>=nextNews) await RefreshNews();
        } catch (Exception e) { Data.Log("Refresh: "+e.GetType().Name); }
    }

    /// <summary>
    /// Sends the complete state rather than a delta, so the page can redraw from any single
    /// message; verified is true only in wallpaper mode when the actual parent equals the stored
    /// host.
    /// </summary>
    private void Broadcast() {
      if (!ready || closing) return;
      var msg=new { type="state", settings=Data.PublicSettings(settings), snapshot, status, error, newsSnapshot, newsStatus, newsError, interactive, paused=manualPause||autoPause, hotkeyAvailable=HotkeyAvailable, hotkeyText=commands==null?"":commands.Shortcut, version="0.7.0", verified=!interactive && desktop!=IntPtr.Zero && DesktopHost.GetParent(Handle)==desktop };
      web.CoreWebView2.PostWebMessageAsJson(Data.Json.Serialize(msg));
      // A diagnostic record of mode, parents and status is rewritten on each broadcast; write
      // failures are ignored so they never block the page update.
      try { Data.Atomic("runtime-status.json",Data.Json.Serialize(new {observedAt=DateTimeOffset.Now,mode=interactive?"interactive":"wallpaper",parent=DesktopHost.GetParent(Handle).ToInt64(),expectedParent=desktop.ToInt64(),paused=manualPause||autoPause,status,hotkeyAvailable=HotkeyAvailable,configuredStocks=settings.stocks.Count})); } catch {}
    }

    private void Toast(string text) { if (ready && !closing) web.CoreWebView2.PostWebMessageAsJson(Data.Json.Serialize(new{type="toast",message=text})); }

    /// <summary>
    /// Persists settings and then pushes the new state, so the page reflects what was saved.
    /// </summary>
    private void Save() { Data.Atomic("settings.json",Data.Json.Serialize(settings)); Broadcast(); }

    /// <summary>
    /// Every exception is caught here because this is an async void handler; ArgumentException and
    /// InvalidDataException carry user-facing messages and are shown as they are, while other types
    /// get a generic text.
    /// </summary>
    private async void Web_Message(object s,CoreWebView2WebMessageReceivedEventArgs e) {
      if (!e.Source.StartsWith("https://dalnono.local/",StringComparison.Ordinal)) return;
      try { await Message(e.WebMessageAsJson); }
      catch (Exception ex) { Toast(ex is ArgumentException||ex is InvalidDataException ? ex.Message : "操作失败，请检查配置后重试"); Data.Log("Command failed: "+ex.GetType().Name); }
    }

    /// <summary>
    /// Dispatches on the action field and runs everything on the UI thread; handlers signal invalid
    /// input by throwing ArgumentException, which Web_Message turns into a toast.
    /// </summary>
    private async Task Message(string json) {
      var d=Data.Json.DeserializeObject(json) as System.Collections.Generic.IDictionary<string,object>; if (d==null) return;
      string a=Data.Text(d,"action");
      // "ready" is answered before the mode check, so the page gets state in either mode.
      if (a=="ready") { Broadcast(); return; }
      // In wallpaper mode only the page's own interact request is accepted; everything else gets a
      // hint toast.
      if (!interactive && a!="interact") { Toast("请点击桌面右下角的操作入口进入交互"); return; }
      // Manual refresh is throttled: with refreshSeconds 60, nextFetch is 60 s after the last
      // start, so now+55 < nextFetch holds during the first 5 s and refreshes closer than that are
      // refused; news uses its fixed 60 s for the same 5 s gap. Adding a stock rejects names over
      // 24 characters, a duplicate normalized symbol and a 31st entry, and uses the symbol when
      // the name is blank.
      if (a=="interact") EnterInteractive();
      else if (a=="activate") Toast("免费版无需开通或付款");
      else if (a=="backupAccount") { if (string.IsNullOrEmpty(settings.protectedRegistrationKey)) Toast("开通码账号请保管运营方提供的原始开通码"); else { Clipboard.SetText("GS-"+Data.Unprotect(settings.protectedRegistrationKey)); Toast("账号恢复码已复制，请妥善保存，不要分享给他人"); } }
      else if (a=="plans" || a=="trial" || a=="purchase" || a=="orderStatus" || a=="activate") Toast("免费版无需开通或付款");
      else if (a=="testSource") await TestSource(d);
      else if (a=="wallpaper") Attach();
      else if (a=="exit") Close();
      else if (a=="pause") { manualPause=!manualPause; Broadcast(); }
      else if (a=="refresh") { if (DateTime.UtcNow.AddSeconds(settings.refreshSeconds-5)<nextFetch) Toast("请稍候再刷新"); else await RefreshFeed(); }
      else if (a=="refreshNews") { if (DateTime.UtcNow.AddSeconds(55)<nextNews) Toast("请稍候再刷新资讯"); else await RefreshNews(); }
      else if (a=="add") { var symbol=Data.Normalize(Data.Text(d,"symbol")); var name=Data.Text(d,"name").Trim(); if (name.Length>24) throw new ArgumentException("股票名称不超过24个字"); if (settings.stocks.Any(s=>s.symbol==symbol)) throw new ArgumentException("这只股票已在自选列表"); if (settings.stocks.Count>=30) throw new ArgumentException("最多添加30只自选股"); settings.stocks.Add(new Stock{symbol=symbol,name=string.IsNullOrWhiteSpace(name)?symbol:name}); Save(); Toast("已添加到自选股"); nextFetch=DateTime.MinValue; }
      else if (a=="remove") { var symbol=Data.Normalize(Data.Text(d,"symbol")); settings.stocks.RemoveAll(s=>s.symbol==symbol); Save(); }
      else if (a=="settings") {
        // Every field is validated before anything changes, so a rejected form leaves settings and
        // running state untouched.
        string endpoint=Data.Text(d,"endpoint").Trim(); if (endpoint.Length>1000) throw new ArgumentException("接口地址过长"); if (endpoint.Length>0) Data.Endpoint(endpoint);
        // Missing refreshSeconds defaults to 60; values outside 30–3600 are rejected.
        int seconds=Data.Integer(d,"refreshSeconds",60); if (seconds<30 || seconds>3600) throw new ArgumentException("刷新间隔为30–3600秒");
        // Tokens over 4096 characters or containing CR or LF are rejected because they end up in
        // an Authorization header.
        string token=Data.Text(d,"token"); if (token.Length>4096 || token.IndexOfAny(new[]{'\r','\n'})>=0) throw new ArgumentException("访问凭证格式不正确");
        string newsEndpoint=Data.Text(d,"newsEndpoint").Trim(); string newsToken=Data.Text(d,"newsToken"); string newsFormat=Data.Text(d,"newsFormat");
        if (newsEndpoint.Length>1000) throw new ArgumentException("资讯地址过长");
        if (newsEndpoint.Length>0) Data.Endpoint(newsEndpoint);
        if (newsFormat!="rss" && newsFormat!="json") throw new ArgumentException("请选择新闻格式");
        if (newsToken.Length>4096 || newsToken.IndexOfAny(new[]{'\r','\n'})>=0) throw new ArgumentException("资讯凭证格式不正确");
        // Compared before settings.endpoint is overwritten below; a changed feed address also
        // drops the stored token and account.
        bool stockChanged=endpoint!=settings.endpoint;
        // An empty newsToken keeps the stored one unless the address changed or clearNewsToken was
        // sent; a non-empty one replaces it, encrypted by Data.Protect.
        if (newsEndpoint!=settings.newsEndpoint || Data.Text(d,"clearNewsToken")=="True") settings.protectedNewsToken="";
        if (newsToken.Length>0) settings.protectedNewsToken=Data.Protect(newsToken);
        // News state is reset and any running news request is cancelled; nextNews=MinValue makes
        // news due at once.
        settings.newsEndpoint=newsEndpoint; settings.newsFormat=newsFormat; settings.newsConfigured=true; newsSnapshot=null; newsStatus="unconfigured"; newsError=""; if (newsRequest!=null) newsRequest.Cancel(); nextNews=DateTime.MinValue;
        settings.endpoint=endpoint; settings.refreshSeconds=seconds;
        // Dropping the token also drops customer id, expiry and purchase keys, since they belong
        // to the old service account.
        if (Data.Text(d,"clearToken")=="True" || stockChanged) { settings.protectedToken=""; settings.customerId=""; settings.expiresAt=""; ClearPurchaseIdentity(); }
        if (token.Length>0) settings.protectedToken=Data.Protect(token);
        // Bumping generation makes any in-flight feed result be discarded; if that request is
        // still finishing, busy makes this RefreshFeed return early, and nextFetch=MinValue lets
        // the next tick fetch within 3 seconds.
        generation++; if (request!=null) request.Cancel(); snapshot=null; status="unconfigured"; error=""; Save(); nextFetch=DateTime.MinValue; Toast("设置已保存"); await RefreshFeed(); await RefreshNews();
      }
      // Mono's shell execute does not hand a URL to the desktop's opener, so off Windows xdg-open is started.
      else if (a=="open") { string url=Data.Text(d,"url"); Uri uri; if (Uri.TryCreate(url,UriKind.Absolute,out uri) && uri.Scheme=="https" && string.IsNullOrEmpty(uri.UserInfo)) Process.Start(Environment.OSVersion.Platform==PlatformID.Win32NT?new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true}:new ProcessStartInfo("xdg-open","\""+uri.AbsoluteUri+"\"")); }
    }

    private async Task Activate(System.Collections.Generic.IDictionary<string,object> d) {
      if(activating){Toast("正在开通，请稍候");return;}
      string endpoint=Data.Text(d,"endpoint").Trim(),code=Data.Text(d,"activationCode").Trim();
      var uri=Data.Endpoint(endpoint);
      if(uri.Query.Length>0 || !uri.AbsolutePath.EndsWith("/feed",StringComparison.Ordinal)) throw new ArgumentException("服务地址应以/v1/feed结尾，且不带查询参数");
      if(!Regex.IsMatch(code,"^GS-[A-Za-z0-9_-]{43}$")) throw new ArgumentException("开通码格式不正确，请完整粘贴运营方提供的开通码");
      // The captured generation lets a settings change made while this request waits discard its
      // result.
      activating=true; int my=generation;
      try{
        try{
          using(var req=new HttpRequestMessage(HttpMethod.Post,new Uri(uri,"activate"))){
            req.Content=new StringContent(Data.Json.Serialize(new{activationCode=code,deviceId=settings.deviceId}),Encoding.UTF8,"application/json");
            using(var r=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead)){
              // Non-success responses end with a toast and no exception; 409 and 429 get their own
              // texts.
              if(!r.IsSuccessStatusCode){Toast(r.StatusCode==System.Net.HttpStatusCode.Conflict?"开通码的设备名额已用完，请联系运营方":r.StatusCode==(System.Net.HttpStatusCode)429?"尝试次数过多，请稍后重试":"开通失败：开通码无效、已到期或服务暂不可用");return;}
              // Content-Length is checked first, and the read loop checks again for responses
              // without a length; 16 KiB is the ceiling either way.
              var length=r.Content.Headers.ContentLength; if(length>16384) throw new InvalidDataException("开通响应过大");
              using(var input=await r.Content.ReadAsStreamAsync())using(var ms=new MemoryStream())using(var cts=new CancellationTokenSource(10000)){
                var buf=new byte[4096]; int n;
                while((n=await input.ReadAsync(buf,0,buf.Length,cts.Token))>0){ if(ms.Length+n>16384) throw new InvalidDataException("开通响应过大"); ms.Write(buf,0,n); }
                var data=Data.Json.DeserializeObject(Encoding.UTF8.GetString(ms.ToArray())) as System.Collections.Generic.IDictionary<string,object>;
                // Nothing is stored unless the token is exactly 43 URL-safe characters and both
                // expiresAt and customerId parse.
                if(data==null || !Regex.IsMatch(Data.Text(data,"accessToken"),"^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("开通服务响应不完整");
                DateTimeOffset expiresAt; Guid customerId;
                if(!DateTimeOffset.TryParse(Data.Text(data,"expiresAt"),out expiresAt) || !Guid.TryParse(Data.Text(data,"customerId"),out customerId)) throw new InvalidDataException("开通服务返回无效的账号期限");
                // The result is dropped if the window is closing or settings changed while the
                // request ran.
                if(closing || generation!=my){Toast("设置已变化，请使用当前服务地址重新开通");return;}
                // New credentials invalidate any in-flight feed request and the cached snapshot.
                generation++; if(request!=null) request.Cancel(); snapshot=null;
                // Order and purchase keys belong to one customer, so they are cleared when the
                // server returns a different one.
                if(settings.customerId!=customerId.ToString()) ClearPurchaseIdentity();
                settings.endpoint=endpoint; settings.protectedToken=Data.Protect(Data.Text(data,"accessToken")); settings.customerId=customerId.ToString(); settings.expiresAt=expiresAt.ToString("o");
                status="unconfigured"; error=""; Save();
                // An expiry in the past still counts as a restored account, only without an active
                // subscription.
                Toast(expiresAt>DateTimeOffset.UtcNow?"已开通，正在连接行情服务":"账号已恢复，当前未订阅，可查看会员套餐");
                nextFetch=DateTime.MinValue;
              }
            }
          }
        }catch(Exception e){Toast("开通未完成，请检查服务地址和网络后重试");Data.Log("Activation failed: "+e.GetType().Name);}
      }finally{activating=false;}
      // Reached after success or a caught failure, but not after the early returns inside the try.
      await RefreshFeed();
    }

    /// <summary>
    /// Fetches quotes for the watch list plus three index symbols, checks them with Data.Snapshot
    /// and stores them only if generation is unchanged; the finally block clears busy, disposes the
    /// token source and broadcasts.
    /// </summary>
    private async Task RefreshFeed() {
      if (closing || busy || manualPause || autoPause) return;
      // The next due time is set before the checks below, so an unconfigured or failing feed is
      // retried only after refreshSeconds, not on every tick.
      nextFetch=DateTime.UtcNow.AddSeconds(settings.refreshSeconds);
      if (string.IsNullOrWhiteSpace(settings.endpoint)) { status="unconfigured"; Broadcast(); return; }
      // The token source is kept in the request field so other actions and Shutdown can cancel it.
      busy=true; int my=generation; status="loading"; Broadcast(); request=new CancellationTokenSource();
      try {
          var b=new UriBuilder(Data.Endpoint(settings.endpoint)); string q=b.Query.TrimStart('?');
          // Any existing query is kept and symbols appended: query a=1 with stock SH600519 gives
          // a=1&symbols=SH600519%2CSH000001%2CSZ399001%2CSZ399006, since EscapeDataString also
          // encodes the commas.
          q=q.Length>0?q+"&":""; b.Query=q+"symbols="+Uri.EscapeDataString(string.Join(",",settings.stocks.Select(s=>s.symbol).Concat(new[]{"SH000001","SZ399001","SZ399006"})));
          using (var req=new HttpRequestMessage(HttpMethod.Get,b.Uri)) {
          // Tokens are stored protected and decrypted only for the header; a
          // CryptographicException from decryption is given its own message in the catch below.
          if (!string.IsNullOrEmpty(settings.protectedToken)) req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Data.Unprotect(settings.protectedToken));
          req.Headers.Add("X-Device-Id",settings.deviceId);
          using (var response=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,request.Token)) {
            // A 401 or 403 for the current settings clears the snapshot and returns through
            // finally as unauthorized; for a stale generation it falls through to the throw, and
            // the catch then ignores it.
            if (my==generation && (response.StatusCode==System.Net.HttpStatusCode.Unauthorized || response.StatusCode==System.Net.HttpStatusCode.Forbidden)) { snapshot=null; status="unauthorized"; error="行情接口拒绝访问，请检查自己的 API 凭证与权限"; return; }
            if (!response.IsSuccessStatusCode) throw new InvalidDataException(response.StatusCode==System.Net.HttpStatusCode.Unauthorized || response.StatusCode==System.Net.HttpStatusCode.Forbidden?"访问凭证无效或服务未开通":response.StatusCode==(System.Net.HttpStatusCode)429 ? "接口额度或频率受限" : "数据服务暂不可用（HTTP "+(int)response.StatusCode+"）");
            // The 2 MiB limit (2097152 bytes) is enforced on the declared length and again while
            // reading, which also covers responses without a length.
            var length=response.Content.Headers.ContentLength; if (length>2097152 && length.HasValue) throw new InvalidDataException("接口响应超过2MiB限制");
            using (var stream=await response.Content.ReadAsStreamAsync()) using (var ms=new MemoryStream()) {
              // The linked token stops the body read after 10 seconds or when request is
              // cancelled, whichever comes first.
              var buffer=new byte[16384]; int read; using (var timeout=new CancellationTokenSource(10000)) using (var linked=CancellationTokenSource.CreateLinkedTokenSource(request.Token,timeout.Token))
                while ((read=await stream.ReadAsync(buffer,0,buffer.Length,linked.Token))>0) { if (ms.Length+read>2097152) throw new InvalidDataException("接口响应超过2MiB限制"); ms.Write(buffer,0,read); }
              // Parsing runs before the generation check, but only a current request stores its
              // result.
              var validated=Data.Snapshot(Encoding.UTF8.GetString(ms.ToArray())); if (my!=generation) return; snapshot=validated; status="connected"; error=""; Data.Log("Feed validated");
            }
          }
          }
        }
      catch (OperationCanceledException) { if (my==generation) { status="offline"; error="请求超时或已取消，保留上次有效数据"; } }
      catch (Exception e) { if (my==generation) { status="offline"; error=(e is InvalidDataException?e.Message:(e is System.Security.Cryptography.CryptographicException?"凭证无法解密，请在本机重新填写":"无法连接数据服务，请检查网络和接口设置")); Data.Log("Feed failed: "+e.GetType().Name); } }
      finally { busy=false; if (request!=null) { request.Dispose(); request=null; } if (!closing) Broadcast(); }
    }

    /// <summary>
    /// Follows the RefreshFeed pattern for news, with a fixed 60-second interval, one 12-second
    /// token covering both send and read, and CustomSources.Parse in settings.newsFormat.
    /// </summary>
    private async Task RefreshNews() {
      if (closing || newsBusy || manualPause || autoPause) return;
      nextNews=DateTime.UtcNow.AddSeconds(60);
      if (string.IsNullOrWhiteSpace(settings.newsEndpoint)) { newsStatus="unconfigured"; Broadcast(); return; }
      int my=generation; newsBusy=true; newsRequest=new CancellationTokenSource(12000);
      try {
        using(var req=new HttpRequestMessage(HttpMethod.Get,Data.Endpoint(settings.newsEndpoint))) {
        if (!string.IsNullOrEmpty(settings.protectedNewsToken)) req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Data.Unprotect(settings.protectedNewsToken));
        using(var r=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,newsRequest.Token)) {
          // Any non-success status is a plain error; unlike the feed, 401 and 403 get no separate
          // state.
          if(!r.IsSuccessStatusCode) throw new InvalidDataException("资讯服务 HTTP "+(int)r.StatusCode);
          using(var input=await r.Content.ReadAsStreamAsync())using(var ms=new MemoryStream()) {
            var b=new byte[16384]; int n;
            while((n=await input.ReadAsync(b,0,b.Length,newsRequest.Token))>0) { if(ms.Length+n>2097152) throw new InvalidDataException("资讯响应超过限制");ms.Write(b,0,n); }
            var data=CustomSources.Parse(Encoding.UTF8.GetString(ms.ToArray()),settings.newsFormat) as System.Collections.Generic.IDictionary<string,object>;
            // Results are kept only if not closing and no settings change happened meanwhile; on
            // failure the previous news stays visible.
            if (!closing&&my==generation){newsSnapshot=data;newsStatus="connected";newsError="";}
          }
        }
        }
      } catch(Exception e){ if(!closing&&my==generation){newsStatus="offline";newsError="资讯更新失败，保留上次内容";Data.Log("News failed: "+e.GetType().Name);} }
      finally{ newsBusy=false;newsRequest.Dispose();newsRequest=null; if(!closing)Broadcast(); }
    }

    /// <summary>
    /// Runs once, guarded by closing, which is set first so pending async continuations stop
    /// posting or storing results; then stops the timer, cancels both requests and disposes the
    /// helper windows, tray icon, HTTP client and web view.
    /// </summary>
    private void Shutdown() {
      if (closing) return; closing=true; if (desktopControl!=null) desktopControl.Dispose(); tick.Stop(); tick.Dispose(); if (request!=null) request.Cancel(); if (newsRequest!=null) newsRequest.Cancel(); if (commands!=null) commands.Dispose();
      SystemEvents.DisplaySettingsChanged-=new EventHandler(DisplayChanged);
      tray.Visible=false; tray.Dispose(); http.Dispose(); web.Dispose(); Data.Log("Exit: wallpaper window removed; existing desktop retained");
    }

    /// <summary>
    /// Clears every locally kept purchase identity: registration key, pending order, order key and
    /// chosen plan.
    /// </summary>
    private void ClearPurchaseIdentity() { settings.protectedRegistrationKey=""; settings.pendingOrder=""; settings.purchaseKey=""; settings.purchasePlan=""; }

    private void BillingEvent(object value) { if (ready && !closing) web.CoreWebView2.PostWebMessageAsJson(Data.Json.Serialize(value)); }

    private Uri BillingUri(string path) { var b=Data.Endpoint(settings.endpoint); if (b.Query.Length>0 || !b.AbsolutePath.EndsWith("/feed",StringComparison.Ordinal)) throw new ArgumentException("会员服务地址应以/v1/feed结尾"); return new Uri(b,path); }

    /// <summary>
    /// Sends a GET when payload is null and a JSON POST otherwise, with the stored bearer token and
    /// device id. Failures become InvalidDataException with a message per status; the body is
    /// limited to 64 KiB and 10 seconds of reading.
    /// </summary>
    private async Task<System.Collections.Generic.IDictionary<string,object>> BillingRequest(string path,object payload=null) {
      int my=generation; var method=payload==null?HttpMethod.Get:HttpMethod.Post;
      using(var req=new HttpRequestMessage(method,BillingUri(path))){
        if(payload!=null) req.Content=new StringContent(Data.Json.Serialize(payload),Encoding.UTF8,"application/json");
        if(!string.IsNullOrEmpty(settings.protectedToken)) req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Data.Unprotect(settings.protectedToken));
        req.Headers.Add("X-Device-Id",settings.deviceId);
        using(var r=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead)){
          if(!r.IsSuccessStatusCode) throw new InvalidDataException(r.StatusCode==System.Net.HttpStatusCode.ServiceUnavailable?"服务暂未就绪，暂不能购买，请稍后重试":r.StatusCode==(System.Net.HttpStatusCode)429?"操作过于频繁，请稍后重试":(r.StatusCode==System.Net.HttpStatusCode.Unauthorized||r.StatusCode==System.Net.HttpStatusCode.Forbidden?"账号不可用，请重新开通或联系运营方":(r.StatusCode==System.Net.HttpStatusCode.Conflict?"订单正在处理或已结束，请先查询订单状态":"购买请求未确认，请查询原订单后重试")));
          using(var input=await r.Content.ReadAsStreamAsync())using(var ms=new MemoryStream())using(var cts=new CancellationTokenSource(10000)){
            var buf=new byte[4096]; int n;
            while((n=await input.ReadAsync(buf,0,buf.Length,cts.Token))>0){ if(ms.Length+n>65536) throw new InvalidDataException("会员服务响应过大"); ms.Write(buf,0,n); }
            // If settings changed or the window is closing, the result is thrown away as a
            // cancellation, which callers report with their generic text.
            if(closing||my!=generation) throw new OperationCanceledException();
            var data=Data.Json.DeserializeObject(Encoding.UTF8.GetString(ms.ToArray())) as System.Collections.Generic.IDictionary<string,object>;
            if(data==null) throw new InvalidDataException("会员服务响应格式不正确"); return data;
          }
        }
      }
    }

    /// <summary>
    /// With a stored token nothing happens; otherwise the account is registered with a local
    /// registration key, and the returned token, customer id and expiry are saved.
    /// </summary>
    private async Task EnsurePurchaseAccount() {
      if(!string.IsNullOrEmpty(settings.protectedToken)) return;
      // 32 random bytes give 44 base64 characters ending in one '='; trimming it and swapping +
      // and / gives a 43-character URL-safe key. It is saved before the request, so a failed
      // registration retries with the same key.
      if(string.IsNullOrEmpty(settings.protectedRegistrationKey)){var buf=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(buf);settings.protectedRegistrationKey=Data.Protect(Convert.ToBase64String(buf).TrimEnd('=').Replace('+','-').Replace('/','_'));Save();}
      var account=await BillingRequest("register",new{registrationKey=Data.Unprotect(settings.protectedRegistrationKey),deviceId=settings.deviceId});
      // The same 43-character token rule as activation applies, and customerId must parse as a
      // GUID.
      Guid customerId; if(!Guid.TryParse(Data.Text(account,"customerId"),out customerId)||!Regex.IsMatch(Data.Text(account,"accessToken"),"^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("账号注册未完成");
      DateTimeOffset expiresAt; if(!DateTimeOffset.TryParse(Data.Text(account,"expiresAt"),out expiresAt)) throw new InvalidDataException("账号期限格式不正确");
      settings.customerId=customerId.ToString(); settings.protectedToken=Data.Protect(Data.Text(account,"accessToken")); settings.expiresAt=expiresAt.ToString("o"); Save();
    }

    /// <summary>
    /// Runs one billing action at a time. plans and trial can switch the feed address first; every
    /// other action needs an account, and ordering reuses a stored pending order or order key where
    /// possible.
    /// </summary>
    private async Task BillingAction(string action,System.Collections.Generic.IDictionary<string,object> input) {
      if(billingBusy){Toast("正在处理上一项购买操作，请稍候");return;}
      billingBusy=true;
      try{
        if(action=="plans"||action=="trial") {
          string endpoint=Data.Text(input,"endpoint").Trim(); Data.Endpoint(endpoint);
          // A new address resets token, account and purchase state and bumps generation so
          // in-flight feed results are dropped.
          if(endpoint!=settings.endpoint){ generation++; if(request!=null)request.Cancel(); settings.endpoint=endpoint; settings.protectedToken=""; settings.customerId=""; settings.expiresAt=""; ClearPurchaseIdentity(); snapshot=null; Save(); }
          if(action=="trial"){await EnsurePurchaseAccount();await UpdateAccount();Toast("账号已连接，试用或会员期限以服务器记录为准");return;}
          // Data.Array caps the plan list at 20 entries; an existing pending order is shown again
          // without reconciliation.
          var plans=await BillingRequest("plans"); BillingEvent(new{type="plans",plans=Data.Array(plans,"plans",20)});
          if(!string.IsNullOrEmpty(settings.pendingOrder)) await ShowOrder(false); return;
        }
        await EnsurePurchaseAccount();
        if(action=="orderStatus") { if(string.IsNullOrEmpty(settings.pendingOrder)) throw new ArgumentException("没有待查询订单"); await ShowOrder(true); return; }
        string plan=Data.Text(input,"plan"); if(!Regex.IsMatch(plan,"^[a-zA-Z0-9_-]{1,60}$")) throw new ArgumentException("请选择有效套餐");
        // A purchaseKey without a pendingOrder means the last order request was never confirmed;
        // only the same plan is allowed, so that request is repeated with the same key.
        if(string.IsNullOrEmpty(settings.pendingOrder) && !string.IsNullOrEmpty(settings.purchaseKey) && settings.purchasePlan!=plan) throw new ArgumentException("上次下单结果尚未确认，请先点击上次选择的套餐恢复原订单");
        if(!string.IsNullOrEmpty(settings.pendingOrder)){
          var pending=await BillingRequest("orders/"+settings.pendingOrder);
          // A pending order counts as live only when its state is pending and expiresAt parses to
          // a future time; otherwise it is dropped together with its key.
          DateTimeOffset expires; bool pendingLive=Data.Text(pending,"state")=="pending" && DateTimeOffset.TryParse(Data.Text(pending,"expiresAt"),out expires) && expires>DateTimeOffset.UtcNow;
          if(pendingLive){ if(plan!=settings.purchasePlan) throw new ArgumentException("请先完成当前订单，或在订单过期后选择其他套餐"); await ShowCheckout(); return; }
          settings.pendingOrder=""; settings.purchaseKey="";
        }
        // A new order key is made only for a different plan or after the old key was cleared, and
        // it is saved before the request so a retry sends the same orderKey.
        if(settings.purchasePlan!=plan || string.IsNullOrEmpty(settings.purchaseKey)){ settings.purchasePlan=plan; settings.purchaseKey=Guid.NewGuid().ToString(); Save(); }
        var order=await BillingRequest("orders",new{plan=plan,orderKey=settings.purchaseKey});
        // Order ids must be GS followed by 30 lowercase hex digits; the id is saved before
        // checkout so a later status query can find it.
        string orderId=Data.Text(order,"orderId"); if(!Regex.IsMatch(orderId,"^GS[a-f0-9]{30}$")) throw new InvalidDataException("订单号格式不正确");
        settings.pendingOrder=orderId; Save(); await ShowCheckout();
      }catch(Exception e){Toast(e is ArgumentException||e is InvalidDataException?e.Message:"购买结果暂未确认，请稍后查询原订单");Data.Log("Billing action failed: "+e.GetType().Name);}
      finally{billingBusy=false;BillingEvent(new{type="billingIdle"});}
    }

    /// <summary>
    /// Posts an empty JSON body to the order's checkout path, shows the result, and refreshes the
    /// account if the server already reports it paid.
    /// </summary>
    private async Task ShowCheckout() {
      var checkout=await BillingRequest("orders/"+settings.pendingOrder+"/checkout",new{});
      PublishOrder(checkout);
      if(Data.Text(checkout,"state")=="paid") await UpdateAccount();
    }

    /// <summary>
    /// reconcile=true posts to the order's reconcile path, while false only reads the order; a paid
    /// state then refreshes the account.
    /// </summary>
    private async Task ShowOrder(bool reconcile) {
      var order=await BillingRequest("orders/"+settings.pendingOrder+(reconcile?"/reconcile":""),reconcile?new{}:null);
      PublishOrder(order);
      if(Data.Text(order,"state")=="paid") await UpdateAccount();
    }

    /// <summary>
    /// Copies the server's expiresAt text unchanged into settings and forces an immediate feed
    /// refresh so changed access shows at once.
    /// </summary>
    private async Task UpdateAccount() {
      var account=await BillingRequest("account");
      settings.expiresAt=Data.Text(account,"expiresAt"); Save(); nextFetch=DateTime.MinValue; await RefreshFeed();
    }

    /// <summary>
    /// Refuses to show an order unless the id, currency CNY, amount 1–1000000, days 1–366 and a
    /// parsable expiresAt all check out; a QR image is built only for a pending order with a
    /// codeUrl, otherwise qrDataUrl is empty.
    /// </summary>
    private void PublishOrder(System.Collections.Generic.IDictionary<string,object> order) {
      int amount=Data.Integer(order,"amount",0),days=Data.Integer(order,"days",0); DateTimeOffset expires;
      if(!Regex.IsMatch(Data.Text(order,"orderId"),"^GS[a-f0-9]{30}$") || Data.Text(order,"currency")!="CNY" || amount<1 || amount>1000000 || days<1 || days>366 || !DateTimeOffset.TryParse(Data.Text(order,"expiresAt"),out expires)) throw new InvalidDataException("订单信息不完整，暂不展示付款码");
      string code=Data.Text(order,"codeUrl"), qr="";
      if(code.Length>0 && Data.Text(order,"state")=="pending") qr=EncodePaymentQr(code);
      BillingEvent(new{type="order",order=order,qrDataUrl=qr});
    }

    /// <summary>
    /// Accepts only payment URLs of at most 1024 characters matching the expected scheme and query
    /// alphabet, encodes them with QRCoder at error correction level M and 6 pixels per module, and
    /// returns a PNG data URL.
    /// </summary>
    internal static string EncodePaymentQr(string code) {
      if(code.Length>1024 || !Regex.IsMatch(code,"^weixin://wxpay/bizpayurl\\?[A-Za-z0-9%=&_-]+$")) throw new InvalidDataException("支付二维码格式不正确");
      using(var generator=new QRCoder.QRCodeGenerator())
      using(var data=generator.CreateQrCode(code,QRCoder.QRCodeGenerator.ECCLevel.M))
      using(var qr=new QRCoder.PngByteQRCode(data)) return "data:image/png;base64,"+Convert.ToBase64String(qr.GetGraphic(6));
    }

    /// <summary>
    /// Tests an endpoint from the settings form without saving anything: one fetch with the same
    /// size and timeout limits, then parsing as news or quotes.
    /// </summary>
    private async Task TestSource(System.Collections.Generic.IDictionary<string,object> d) {
      string kind=Data.Text(d,"kind"),endpoint=Data.Text(d,"endpoint").Trim(),token=Data.Text(d,"token");
      var uri=Data.Endpoint(endpoint);
      if(token.Length>4096 || token.IndexOfAny(new[]{'\r','\n'})>=0) throw new ArgumentException("凭证格式不正确");
      // With no typed token, the saved one is reused only when the address equals the saved
      // address for that kind and clearToken was not sent.
      if(token.Length==0&&Data.Text(d,"clearToken")!="True"&&endpoint==(kind=="news"?settings.newsEndpoint:settings.endpoint))token=Data.Unprotect(kind=="news"?settings.protectedNewsToken:settings.protectedToken);
      // Stock tests ask only for SH600519; b.Query keeps its leading '?', so Length>1 means a real
      // query, e.g. ?k=v becomes k=v&symbols=SH600519.
      if(kind!="news"){var b=new UriBuilder(uri);b.Query=(b.Query.Length>1?b.Query.Substring(1)+"&":"")+"symbols=SH600519";uri=b.Uri;}
      try{
        using(var req=new HttpRequestMessage(HttpMethod.Get,uri)){ if(token.Length>0) req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        using(var r=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead)){if(!r.IsSuccessStatusCode)throw new InvalidDataException("HTTP "+(int)r.StatusCode);
          using(var cts=new CancellationTokenSource(10000)) using(var input=await r.Content.ReadAsStreamAsync())using(var ms=new MemoryStream()){
            var b=new byte[16384]; int n; while((n=await input.ReadAsync(b,0,b.Length,cts.Token))>0){if(ms.Length+n>2097152)throw new InvalidDataException("响应超过 2 MiB");ms.Write(b,0,n);} 
            string body=Encoding.UTF8.GetString(ms.ToArray());
            // A news body only has to parse in the chosen format; a quote body must also yield at
            // least one quote.
            if(kind=="news")CustomSources.Parse(body,Data.Text(d,"format"));
            else{var data=Data.Snapshot(body);if(Data.Array(data,"quotes",100).Length==0)throw new InvalidDataException("接口没有返回测试股票行情");}
          }
        }
        }
        Toast("连接测试成功，数据格式有效；点击保存后启用");
      }catch(Exception e){Toast("连接测试失败："+(e is InvalidDataException?e.Message:"网络异常、超时或返回格式不支持"));}
    }
  }
}
