// Stand-in for Microsoft.Web.WebView2.Core off Windows, where the Edge WebView2 runtime can't be had.
// Only what the program uses. No browser engine runs: navigation maps a virtual host to a folder and
// succeeds when the file is there; posted messages and typed page messages go through the boxes that
// Microsoft.Web.WebView2.WinForms.WebView2 shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  public class CoreWebView2Environment {
    /// <summary>
    /// browserExecutableFolder is ignored here, while the real CreateAsync uses it to find the
    /// runtime.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
  public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
  public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
    public bool IsSuccess { get; }
  }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
  }

  public class CoreWebView2 {
    readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Action<string> posted;
    internal CoreWebView2(Action<string> posted) { this.posted = posted; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    internal Uri Source { get; private set; }
    /// <summary>
    /// This stub never raises these four events, which WebView2 raises on permission requests,
    /// downloads, new windows and browser process failures.
    /// </summary>
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    /// <summary>
    /// accessKind is ignored, whereas WebView2 uses it to decide whether other origins may reach
    /// the mapped files.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }
    public void PostWebMessageAsJson(string json) { posted(json); }

    internal void Navigate(Uri uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) return;
      Source = uri;
      string folder;
      bool found = folders.TryGetValue(uri.Host, out folder) && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found));
    }

    internal void Receive(string json) { if (Source != null) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source.AbsoluteUri, json)); }
  }
}
