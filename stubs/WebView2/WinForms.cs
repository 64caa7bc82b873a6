// Stand-in for the Microsoft.Web.WebView2.WinForms.WebView2 control off Windows. In place of the page
// it shows a read-only box with each message the program posts, newest last, and a one-line box where
// a person types the JSON that the page would post; Enter hands it to the program as a web message.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    readonly TextBox posted = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = int.MaxValue };
    readonly TextBox input = new TextBox { Dock = DockStyle.Top };
    Uri source;

    public WebView2() {
      Controls.Add(posted); Controls.Add(input);
      input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && CoreWebView2 != null) { e.SuppressKeyPress = true; string json = input.Text; input.Clear(); CoreWebView2.Receive(json); } };
    }

    // Mono sizes a docked multi-line box before its window exists; lay it out again once it does.
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); BeginInvoke(new Action(PerformLayout)); }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(json => posted.AppendText(json + Environment.NewLine));
      if (source != null) Navigate();
      return Task.CompletedTask;
    }

    public Uri Source {
      get { return CoreWebView2?.Source ?? source; }
      set { source = value; if (CoreWebView2 != null) Navigate(); }
    }

    // Navigation completes after the caller's code has run, as with the real control.
    void Navigate() { Uri target = source; BeginInvoke(new Action(() => CoreWebView2.Navigate(target))); }
  }
}
