/*
 * Each test builds a 1000×600 form with a 400-pixel list docked left and the site control beside
 * it, shows it and pumps messages so layout is settled. Tests then drive the control through its
 * buttons and public calls and check bounds, visibility and the view's Source. Helpers find the
 * single WebView2 in a control, fire the core's private event fields through reflection and build
 * event args through non-public constructors.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ProIPTVPlayer;
using Xunit;

namespace PlayTimeTwoo.Tests
{
    /// <summary>
    /// EmbeddedSite laid over a list panel, and SecureWebForm, on the WebView2 stand-in. The page's
    /// own events (full screen, pop-ups) are raised on the stand-in's core by reflection.
    /// </summary>
    public class WebViewTests : IDisposable
    {
        /// <summary>
        /// The client size becomes form.ClientRectangle, the bounds every full-screen check
        /// expects.
        /// </summary>
        private readonly Form form = new Form { ClientSize = new Size(1000, 600) };
        /// <summary>
        /// Docked left in a 1000×600 client, the list's bounds are 0,0,400,600, the place the site
        /// must return to.
        /// </summary>
        private readonly Panel list = new Panel { Dock = DockStyle.Left, Width = 400 };
        private readonly EmbeddedSite site = new EmbeddedSite(1f);

        public WebViewTests()
        {
            TestEnv.Ensure();
            form.Controls.Add(list);
            form.Controls.Add(site);
            // Showing creates the handles and DoEvents runs pending messages, so layout is done
            // before any test reads Bounds.
            form.Show();
            Application.DoEvents();
        }

        public void Dispose() { form.Dispose(); }

        /// <summary>
        /// Single throws unless the control holds exactly one WebView2, so every lookup also checks
        /// that no second view was added.
        /// </summary>
        private static CoreWebView2 Core(Control c) { return c.Controls.OfType<WebView2>().Single().CoreWebView2; }
        /// <summary>
        /// Buttons are matched by their exact caption, so changing a caption on the bar breaks
        /// these lookups.
        /// </summary>
        private Button SiteButton(string text) { return site.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == text); }
        private Panel Bar { get { return site.Controls.OfType<Panel>().Single(); } }

        private static void Raise(CoreWebView2 core, string evt, object args)
        {
            // A field-like event keeps its delegate in a private field of the same name; with no
            // subscriber the value is null and the call below throws.
            var d = (Delegate)typeof(CoreWebView2).GetField(evt, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
            d.DynamicInvoke(core, args);
        }

        private static void PageFullScreen(CoreWebView2 core, bool on)
        {
            // The property's setter is non-public, hence GetSetMethod(true); it is set before the
            // event so handlers read the new state.
            typeof(CoreWebView2).GetProperty("ContainsFullScreenElement").GetSetMethod(true).Invoke(core, new object[] { on });
            Raise(core, "ContainsFullScreenElementChanged", null);
        }

        private static CoreWebView2NewWindowRequestedEventArgs Popup(CoreWebView2 core, string uri)
        {
            // The args are built through their non-public constructor taking the target URI, and
            // Handled is read after the handlers run.
            var e = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2NewWindowRequestedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { uri }, null);
            Raise(core, "NewWindowRequested", e);
            return e;
        }

        private void Open(string url)
        {
            // The site takes the list's bounds first; these are the bounds it must restore after
            // leaving full screen.
            site.Bounds = list.Bounds;
            site.OpenSite("example.org", url);
        }

        [Fact]
        public void OpenSiteShowsThePanelOverTheListAndNavigates()
        {
            Open("https://example.org/a");
            Assert.True(site.Visible);
            Assert.Equal(list.Bounds, site.Bounds);
            Assert.Equal("example.org", Bar.Controls.OfType<Label>().Single().Text);
            Assert.Equal("https://example.org/a", Core(site).Source);
        }

        [Fact]
        public void FullScreenButtonAndPageFullScreenExpandAndRestore()
        {
            Open("https://example.org/a");
            SiteButton("⛶ Tam ekran").PerformClick();
            Assert.Equal(form.ClientRectangle, site.Bounds);
            SiteButton("⛶ Küçült").PerformClick();
            Assert.Equal(list.Bounds, site.Bounds);

            // Page full screen must hide the bar and fill the client area without the button being
            // pressed.
            PageFullScreen(Core(site), true);
            Assert.False(Bar.Visible);
            Assert.Equal(form.ClientRectangle, site.Bounds);
            PageFullScreen(Core(site), false);
            Assert.True(Bar.Visible);
            Assert.Equal(list.Bounds, site.Bounds);
        }

        [Fact]
        public void BackButtonHidesAndResetsAndASecondOpenOnlyNavigates()
        {
            Open("https://example.org/a");
            SiteButton("⛶ Tam ekran").PerformClick();
            PageFullScreen(Core(site), true);
            // The bar is hidden while the page is full screen, so this is the back button's call.
            site.CloseSite();
            Assert.False(site.Visible);
            Assert.False(site.Expanded);
            Assert.Equal(list.Bounds, site.Bounds);
            // Closing resets the expanded state and bounds and leaves the view on about:blank.
            Assert.Equal("about:blank", Core(site).Source);

            CoreWebView2 core = Core(site);
            Open("https://example.org/b");
            // A second open reuses the same core, and the single handler checked below shows
            // events were not subscribed again.
            Assert.Same(core, Core(site));
            Assert.Equal("https://example.org/b", core.Source);
            Assert.True(Bar.Visible);
            Assert.Equal("⛶ Tam ekran", SiteButton("⛶ Tam ekran").Text);
            var handlers = (Delegate)typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
            Assert.Single(handlers.GetInvocationList());
            SiteButton("← Listeye dön").PerformClick();
            Assert.False(site.Visible);
        }

        [Fact]
        public void PopupsLoadInTheSameViewOnlyForHttpTargets()
        {
            Open("https://example.org/a");
            CoreWebView2 core = Core(site);
            // Every pop-up is marked handled; only the https target is loaded in the same view.
            Assert.True(Popup(core, "https://example.org/popup").Handled);
            Assert.Equal("https://example.org/popup", core.Source);
            Assert.True(Popup(core, "file:///etc/passwd").Handled);
            Assert.True(Popup(core, "javascript:alert(1)").Handled);
            // The file and javascript targets leave the earlier page in place.
            Assert.Equal("https://example.org/popup", core.Source);
        }

        [Fact]
        public void SecureWebFormLoadsItsUrlAndNavigatesLaterCallsDirectly()
        {
            using (var w = new SecureWebForm(form, "example.org", "https://example.org/w"))
            {
                // The window title is the site name followed by a fixed suffix.
                Assert.Equal("example.org - Pro Play Star v.2027", w.Text);
                Assert.Equal("https://example.org/w", Core(w).Source);
                w.NavigateTo("https://example.org/w2");
                Assert.Equal("https://example.org/w2", Core(w).Source);
                w.ShowAndFocus();
                Assert.True(w.Visible);
                Assert.Same(form, w.Owner);
                CoreWebView2 core = Core(w);
                // An ftp target is also handled without being loaded.
                Assert.True(Popup(core, "ftp://example.org/x").Handled);
                Assert.Equal("https://example.org/w2", core.Source);
                w.Close();
                // Closing the window leaves its view on about:blank.
                Assert.Equal("about:blank", core.Source);
            }
        }
    }
}
