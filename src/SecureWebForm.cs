/*
 * Shows a web page in a separate window owned by another form. All views share one WebView2
 * environment, which is created once in a "web" subfolder of the app data folder and allows media
 * to autoplay without a user gesture. The browser core starts asynchronously from the constructor.
 * Until it is ready, NavigateTo stores the URL in pendingUrl, and Init loads that URL once the
 * core exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProIPTVPlayer {
public class SecureWebForm : Form {
  private readonly WebView2 view;
  private readonly Form ownerForm;
  private string pendingUrl;
  private static CoreWebView2Environment sharedEnv;
  /// <summary>
  /// Creates the environment on the first call and returns the cached one after that, so every
  /// view, including the embedded panel, uses the same profile folder.
  /// </summary>
  internal static async Task<CoreWebView2Environment> GetEnvAsync() {
    if (sharedEnv == null) {
      string dataDir = Path.Combine(AppInfo.DataFolder, "web");
      Directory.CreateDirectory(dataDir);
      var ce = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
      sharedEnv = await CoreWebView2Environment.CreateAsync(null, dataDir, ce);
    }
    return sharedEnv;
  }
  public SecureWebForm(Form owner, string title, string url) {
    Text = title + " - Pro Play Star v.2027"; Size = new Size(1100, 720);
    StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(7, 10, 18);
    Icon = owner.Icon; pendingUrl = url; ownerForm = owner;
    view = new WebView2(); view.Dock = DockStyle.Fill;
    view.DefaultBackgroundColor = Color.Transparent;
    Controls.Add(view);
    Init();
  }
  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e); MainForm.ApplyDarkTitleBar(this);
  }
  /// <summary>
  /// This is async void and starts from the constructor without being awaited, so any failure while
  /// starting up or navigating is shown in the message box.
  /// </summary>
  private async void Init() {
    try {
      var env = await GetEnvAsync();
      await view.EnsureCoreWebView2Async(env);
      view.CoreWebView2.Settings.AreDevToolsEnabled = false;
      // Pop-ups are always cancelled, and only absolute http or https targets load in this same
      // view; any other scheme is dropped.
      view.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true;
        Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http")) view.CoreWebView2.Navigate(e.Uri); };
      if (pendingUrl != null) view.CoreWebView2.Navigate(pendingUrl);
      // Clearing pendingUrl makes later NavigateTo calls navigate directly, since the core now
      // exists.
      pendingUrl = null;
    } catch (Exception ex) {
      MessageBox.Show(this, "Sayfa açılamadı: " + ex.Message, "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
  public void NavigateTo(string url) {
    if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(url); else pendingUrl = url;
  }
  public void ShowAndFocus() {
    if (!Visible) Show(ownerForm);
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
  }
  protected override void OnFormClosing(FormClosingEventArgs e) {
    // Loading about:blank stops the page's media before the window closes; any error is swallowed
    // so closing goes on.
    try { if (view.CoreWebView2 != null) view.CoreWebView2.Navigate("about:blank"); } catch { }
    base.OnFormClosing(e);
  }
}
}
