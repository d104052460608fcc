/*
 * Shows a site in a panel laid over the list view, with a top bar holding a back button, the title
 * and a full-screen toggle. Two flags drive the layout: btnExpanded, toggled by the button, and
 * elemFs, mirrored from the page's own full-screen element. Apply combines them to grow the panel
 * to its parent's client area or to restore its saved bounds. CloseSite resets both flags and
 * hides the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProIPTVPlayer {
// Liste panelinin yerine geçen, uygulama içi site görünümü
public class EmbeddedSite : Panel {
  private readonly WebView2 view;
  private readonly Label titleLabel;
  private readonly Panel bar;
  private readonly Button fsBtn;
  private bool btnExpanded, elemFs;
  /// <summary>
  /// Holds the bounds from before expanding, which are restored once both flags are false.
  /// </summary>
  private Rectangle savedBounds;
  public bool Expanded;
  private bool envReady;
  private string pendingUrl;

  public EmbeddedSite(float scale) {
    BackColor = Color.FromArgb(7,10,18);
    Visible = false;

    bar = new Panel { Dock = DockStyle.Top, Height = (int)(46*scale), BackColor = Color.FromArgb(14,17,24) };
    var back = new Button { Text = "← Listeye dön", Dock = DockStyle.Left, Width = (int)(170*scale),
      FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255,107,44), ForeColor = Color.White,
      Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
    back.FlatAppearance.BorderSize = 0;
    back.Click += (s,e) => CloseSite();

    titleLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
      Padding = new Padding((int)(14*scale),0,0,0),
      ForeColor = Color.FromArgb(240,242,248), Font = new Font("Segoe UI", 11, FontStyle.Bold) };

    fsBtn = new Button { Text = "⛶ Tam ekran", Dock = DockStyle.Right, Width = (int)(170*scale),
      FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(32,38,52), ForeColor = Color.White,
      Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
    fsBtn.FlatAppearance.BorderSize = 0;
    fsBtn.Click += (s,e) => { btnExpanded = !btnExpanded; Apply(); };

    // WinForms docks the last-added controls first, so the back and full-screen buttons claim the
    // edges and the label fills what remains.
    bar.Controls.Add(titleLabel);
    bar.Controls.Add(fsBtn);
    bar.Controls.Add(back);

    view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7,10,18) };
    // The view is added before the bar for the same reason, so the bar takes the top and the view
    // fills the rest.
    Controls.Add(view);
    Controls.Add(bar);
  }

  /// <summary>
  /// envReady ensures the browser is created and its handlers are attached only on the first call;
  /// later calls only navigate. A call made while that first call is still waiting only replaces
  /// pendingUrl, which the first call then opens.
  /// </summary>
  public async void OpenSite(string title, string url) {
    titleLabel.Text = title;
    Visible = true; BringToFront();
    try {
      if (!envReady) {
        bool starting = pendingUrl != null;
        pendingUrl = url;
        if (starting) return;
        var env = await SecureWebForm.GetEnvAsync();
        await view.EnsureCoreWebView2Async(env);
        view.CoreWebView2.Settings.AreDevToolsEnabled = false;
        view.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true;
          Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http")) view.CoreWebView2.Navigate(e.Uri); };
        // When the page enters or leaves full screen, elemFs follows it, and Apply hides or shows
        // the bar.
        view.CoreWebView2.ContainsFullScreenElementChanged += (s, e) => { elemFs = view.CoreWebView2.ContainsFullScreenElement; Apply(); };
        envReady = true; url = pendingUrl;
      }
      view.CoreWebView2.Navigate(url);
    } catch (Exception ex) {
      if (!envReady) pendingUrl = null;
      MessageBox.Show(this, "Sayfa açılamadı: " + ex.Message, "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  /// <summary>
  /// Example: pressing the button saves the bounds and fills the parent. If the page then goes full
  /// screen, the bar hides and the third branch fits the panel to the parent again. When the page
  /// exits, the button keeps the panel expanded. Pressing the button again makes expand false,
  /// which restores savedBounds.
  /// </summary>
  private void Apply() {
    bool expand = btnExpanded || elemFs;
    bar.Visible = !elemFs;
    fsBtn.Text = btnExpanded ? "⛶ Küçült" : "⛶ Tam ekran";
    if (expand && !Expanded) { savedBounds = Bounds; Expanded = true;
      if (Parent != null) Bounds = Parent.ClientRectangle;
      BringToFront();
    } else if (!expand && Expanded) { Expanded = false; Bounds = savedBounds;
    } else if (expand && Parent != null) Bounds = Parent.ClientRectangle;
  }

  public void CloseSite() {
    // Resetting the flags before hiding means the next OpenSite starts with the bar visible and
    // the original bounds.
    btnExpanded = false; elemFs = false; Apply();
    Visible = false;
    try { if (view.CoreWebView2 != null) view.CoreWebView2.Navigate("about:blank"); } catch { }
  }
}
}
