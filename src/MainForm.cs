/*
 * The main window, built in code: a top bar with the URL box and the job buttons, the download
 * list on the left (with the in-app site panel laid over it when opened), the video host in the
 * middle and the player bar at the bottom. On load it creates the player context, cleans the relay
 * pool and starts the relay; on close it releases both. A 250 ms timer mirrors the player's state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ProIPTVPlayer {
/// <summary>
/// The form owns the player handle ctx for its whole life: OnLoaded creates it (or InstallDone does
/// after an FFmpeg install), every player control passes it to MpvNative, and FormClosed destroys
/// it together with the relay.
/// </summary>
public class MainForm : Form {
  /// <summary>
  /// Fixed loopback port of the stream relay (http://127.0.0.1:8790/vod?url=..., /live, /stats).
  /// </summary>
  public const int RelayPort = 8790;
  private static readonly Color Back = Color.FromArgb(7,10,18), Bar = Color.FromArgb(14,17,24),
    Btn = Color.FromArgb(32,38,52), Accent = Color.FromArgb(255,107,44), Fore = Color.FromArgb(240,242,248);
  private readonly JavaScriptSerializer json = new JavaScriptSerializer();
  private readonly TextBox urlBox;
  private readonly CheckBox liveCheck;
  private readonly Panel listPanel, videoHost;
  private readonly ListView list;
  private readonly Label subLabel, status;
  private readonly Button pauseBtn;
  private readonly TrackBar seekBar, volBar;
  private readonly ComboBox audioCombo, subCombo, aspectCombo;
  /// <summary>
  /// This is the Windows Forms timer, so Tick runs on the UI thread and can touch controls
  /// directly; it is started only at the end of OnLoaded, once ctx has been created.
  /// </summary>
  private readonly Timer timer = new Timer { Interval = 250 };
  private readonly EmbeddedSite site;
  private readonly Updater updater;
  /// <summary>
  /// Created by the first OpenInWindow and reused while it is not disposed; once that window is
  /// closed, the next call builds a new one.
  /// </summary>
  private SecureWebForm webForm;
  /// <summary>
  /// Zero until OnLoaded, and still zero if Create fails; Tick then leaves the status text alone,
  /// so the FFmpeg message set in OnLoaded stays visible.
  /// </summary>
  private IntPtr ctx = IntPtr.Zero;
  /// <summary>
  /// paused is only the form's own copy of the state TogglePause last sent. seeking stops Tick from
  /// moving the seek bar while the user drags it. filling is true during FillTracks, so the combo
  /// handlers don't send aid/sid back for selections the code makes itself.
  /// </summary>
  private bool paused, seeking, filling;
  /// <summary>
  /// PlayUrl resets this to empty, so the next non-empty track JSON counts as a change and refills
  /// the combos.
  /// </summary>
  private string lastTracks = "";

  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

  /// <summary>
  /// Asks DWM for the dark title bar (attribute 20); there is no dwmapi off Windows, and any
  /// failure is ignored.
  /// </summary>
  public static void ApplyDarkTitleBar(Form f) {
    try { int on = 1; DwmSetWindowAttribute(f.Handle, 20, ref on, sizeof(int)); } catch { }
  }

  public MainForm() {
    Text = "Pro Play Star v.2027"; Size = new Size(1280, 760); StartPosition = FormStartPosition.CenterScreen;
    BackColor = Back; ForeColor = Fore; Font = new Font("Segoe UI", 9);
    // The DPI ratio to 96 (144 DPI gives 1.5); only EmbeddedSite uses it.
    float scale; using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;

    var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Bar, Padding = new Padding(6), WrapContents = false };
    urlBox = new TextBox { Width = 380, BackColor = Btn, ForeColor = Fore, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 6, 3, 3) };
    liveCheck = new CheckBox { Text = "Canlı yayın", AutoSize = true, ForeColor = Fore, Margin = new Padding(6, 8, 6, 3) };
    top.Controls.Add(urlBox); top.Controls.Add(liveCheck);
    top.Controls.Add(MakeButton("Oynat", true, (s,e) => PlayUrlBox()));
    // StartDownload serializes this anonymous object to JSON with Url and Title; TitleFor supplies
    // the file name from the URL path.
    top.Controls.Add(MakeButton("İndir", false, (s,e) => StartDownload(new { Url = urlBox.Text.Trim(), Title = TitleFor(urlBox.Text.Trim()) })));
    top.Controls.Add(MakeButton("Sitede aç", false, (s,e) => OpenInPanel()));
    top.Controls.Add(MakeButton("Pencerede aç", false, (s,e) => OpenInWindow()));
    // updater is assigned further down the constructor; the lambda reads the field at click time,
    // after construction has finished.
    top.Controls.Add(MakeButton("Güncellemeleri denetle", false, (s,e) => updater.CheckAsync(true)));
    // The await resumes on the UI thread, so InstallDone can set the status and create the player
    // context; the installer returns an error text, or null on success.
    top.Controls.Add(MakeButton("FFmpeg kur", false, async (s,e) => InstallDone(await Updater.InstallFfmpegAsync(ShowProgress), true)));
    top.Controls.Add(MakeButton("yt kur", false, async (s,e) => InstallDone(await Updater.InstallComponentAsync("yt", ShowProgress), false)));

    listPanel = new Panel { Dock = DockStyle.Left, Width = 520, BackColor = Back };
    var listBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72, BackColor = Bar };
    listBar.Controls.Add(MakeButton("Duraklat", false, (s,e) => OnSelected(i => VODDownloader.Pause(i.Id))));
    listBar.Controls.Add(MakeButton("Devam et", false, (s,e) => OnSelected(i => StartDownload(new { Id = i.Id, Url = i.Url, Title = i.Title }))));
    listBar.Controls.Add(MakeButton("İptal", false, (s,e) => OnSelected(i => { VODDownloader.Cancel(i.Id, true); ReloadList(); })));
    listBar.Controls.Add(MakeButton("Sil", false, (s,e) => OnSelected(i => { VODDownloader.Delete(i.Id); ReloadList(); })));
    listBar.Controls.Add(MakeButton("Tümünü sil", false, (s,e) => { VODDownloader.DeleteAll(); ReloadList(); }));
    listBar.Controls.Add(MakeButton("Klasörü aç", false, (s,e) => VODDownloader.OpenDownloadsFolder()));
    list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
      HideSelection = false, BackColor = Bar, ForeColor = Fore, BorderStyle = BorderStyle.None };
    list.Columns.Add("Başlık", 260); list.Columns.Add("%", 50); list.Columns.Add("Durum", 200);
    // Only completed items play, and always from the local file with live off.
    list.DoubleClick += (s,e) => OnSelected(i => { if (i.IsCompleted) PlayUrl(i.FilePath, false); });
    // list is added before listBar, so the bar takes the top edge and the list fills the rest.
    listPanel.Controls.Add(list); listPanel.Controls.Add(listBar);

    var middle = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
    videoHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
    subLabel = new Label { Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleCenter,
      BackColor = Color.Black, ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold) };
    middle.Controls.Add(videoHost); middle.Controls.Add(subLabel);

    var playerBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = Bar, Padding = new Padding(4), WrapContents = false };
    pauseBtn = MakeButton("Duraklat", false, (s,e) => TogglePause());
    playerBar.Controls.Add(pauseBtn);
    playerBar.Controls.Add(MakeButton("Durdur", false, (s,e) => MpvNative.Stop(ctx)));
    // The position is in thousandths of the length: releasing the bar at 250 sends 0.25.
    seekBar = new TrackBar { Width = 300, Maximum = 1000, TickStyle = TickStyle.None, BackColor = Bar };
    seekBar.MouseDown += (s,e) => seeking = true;
    seekBar.MouseUp += (s,e) => { seeking = false; MpvNative.SetPosition(ctx, seekBar.Value / 1000f); };
    // Value is set in the initializer before ValueChanged is hooked, so building the form sends no
    // volume to the player.
    volBar = new TrackBar { Width = 110, Maximum = 100, Value = 100, TickStyle = TickStyle.None, BackColor = Bar };
    volBar.ValueChanged += (s,e) => MpvNative.SetVolume(ctx, volBar.Value);
    audioCombo = MakeCombo(110);
    audioCombo.SelectedIndexChanged += (s,e) => {
      // Items are KeyValuePairs whose Key is the track id sent as aid, and whose Value is shown
      // through DisplayMember; the same holds for sid below.
      if (!filling && audioCombo.SelectedItem != null) MpvNative.SetProp(ctx, "aid", ((KeyValuePair<string,string>)audioCombo.SelectedItem).Key); };
    subCombo = MakeCombo(130);
    subCombo.SelectedIndexChanged += (s,e) => {
      if (!filling && subCombo.SelectedItem != null) MpvNative.SetProp(ctx, "sid", ((KeyValuePair<string,string>)subCombo.SelectedItem).Key); };
    // Must come after both track combos exist; an empty list leaves the audio combo empty and the
    // subtitle combo with its two fixed entries, "Kapalı" selected.
    FillTracks("[]");
    aspectCombo = MakeCombo(80);
    aspectCombo.Items.AddRange(new object[] { "auto", "16:9", "4:3", "2.35:1" });
    // Selected before the handler on the next line is attached, so no aspect change is sent while
    // the form is being built.
    aspectCombo.SelectedIndex = 0;
    aspectCombo.SelectedIndexChanged += (s,e) => MpvNative.SetAspect(ctx, (string)aspectCombo.SelectedItem);
    status = new Label { AutoSize = true, ForeColor = Fore, Margin = new Padding(8, 10, 3, 3) };
    playerBar.Controls.AddRange(new Control[] { seekBar, volBar, audioCombo, subCombo, aspectCombo, status });

    // Docking takes the last-added controls first: the bars claim their edges, the middle fills.
    Controls.Add(middle); Controls.Add(listPanel); Controls.Add(playerBar); Controls.Add(top);
    site = new EmbeddedSite(scale);
    Controls.Add(site);
    updater = new Updater(this);
    timer.Tick += (s,e) => Tick();
    Load += (s,e) => OnLoaded();
    // The automatic check runs once, when the window is first shown; the button passes true
    // instead.
    Shown += (s,e) => updater.CheckAsync(false);
    // The timer stops first, so no Tick reaches MpvNative after Destroy; the relay listener is
    // closed here too, so the port stops answering.
    FormClosed += (s,e) => { timer.Stop(); MpvNative.Destroy(ctx); RelayServer.Stop(); StreamRelay.StopAll(); };
  }

  protected override void OnHandleCreated(EventArgs e) {
    // The dark title bar needs a window handle, so it is applied here and again whenever the
    // handle is recreated.
    base.OnHandleCreated(e); ApplyDarkTitleBar(this);
  }

  private Button MakeButton(string text, bool accent, EventHandler click) {
    var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = accent ? Accent : Btn,
      ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };
    b.FlatAppearance.BorderSize = 0;
    b.Click += click;
    return b;
  }

  private ComboBox MakeCombo(int width) {
    return new ComboBox { Width = width, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Btn, ForeColor = Fore,
      FlatStyle = FlatStyle.Flat, DisplayMember = "Value", Margin = new Padding(3, 8, 3, 3) };
  }

  /// <summary>
  /// Create needs videoHost.Handle, which exists by Load. Old relay files are cleaned up before the
  /// relay starts. If the relay also fails, its message replaces the FFmpeg one in the status.
  /// </summary>
  private void OnLoaded() {
    ctx = MpvNative.Create(videoHost.Handle, StreamRelay.UserAgent);
    if (ctx == IntPtr.Zero) status.Text = "FFmpeg bulunamadı: video oynatılamaz.";
    StreamRelay.CleanupOldFiles();
    try { RelayServer.Start(RelayPort); } catch (Exception ex) { status.Text = "Aktarıcı başlatılamadı: " + ex.Message; }
    ReloadList();
    timer.Start();
  }

  // ---------- oynatıcı ----------

  private void PlayUrlBox() {
    string url = urlBox.Text.Trim();
    // An already downloaded URL plays its local file.
    if (VODDownloader.IsDownloaded(url)) PlayUrl(VODDownloader.GetByUrl(url).FilePath, false);
    else PlayUrl(url, liveCheck.Checked);
  }

  private void PlayUrl(string url, bool live) {
    MpvNative.SetProp(ctx, "live", live ? "yes" : "no");
    MpvNative.LoadFile(ctx, url);
    lastTracks = "";
  }

  private void TogglePause() {
    paused = !paused;
    MpvNative.SetProp(ctx, "pause", paused ? "yes" : "no");
    pauseBtn.Text = paused ? "Sürdür" : "Duraklat";
  }

  /// <summary>
  /// Called every 250 ms: it polls player events, refills the track combos when a file has loaded
  /// or the track JSON has changed, then updates the status, the seek bar and the subtitle line.
  /// </summary>
  private void Tick() {
    bool loaded; int end;
    MpvNative.PollEvents(ctx, out loaded, out end);
    string tracks = MpvNative.GetTracksJson(ctx);
    if (loaded || tracks != lastTracks) { lastTracks = tracks; FillTracks(tracks); }
    long t = MpvNative.GetTimeMs(ctx), len = MpvNative.GetLengthMs(ctx);
    // Only the first '|'-separated field is shown, as seconds.
    string[] cache = MpvNative.GetCacheInfo(ctx).Split('|');
    string[] states = { "", "açılıyor", "arabelleğe alınıyor", "oynatılıyor", "duraklatıldı", "durdu" };
    int st = MpvNative.GetState(ctx);
    // end 0 gives "Bitti" and end 4 "Oynatılamadı"; otherwise state 1 to 5 indexes the states
    // array (3 gives "oynatılıyor"), and any other state gives an empty text.
    string text = end == 0 ? "Bitti" : end == 4 ? "Oynatılamadı" : (st >= 1 && st <= 5 ? states[st] : "");
    if (ctx != IntPtr.Zero)
      status.Text = text + "  " + Clock(t) + (len > 0 ? " / " + Clock(len) : "") + "  önbellek " + cache[0] + " sn"
        + (MpvNative.GetPropBool(ctx, "paused-for-cache") ? "  (bekleniyor)" : "");
    // Skipped while dragging or while the length is unknown: 30 000 ms of 120 000 gives 250,
    // clamped to the bar's 0 to 1000.
    if (!seeking && len > 0) seekBar.Value = (int)Math.Max(0, Math.Min(1000, t * 1000 / len));
    string sub = MpvNative.GetSubtitleText(ctx);
    // Assigning only on change avoids resetting the label four times a second.
    if (subLabel.Text != sub) subLabel.Text = sub;
  }

  /// <summary>
  /// Minutes do not roll into hours: 3 725 000 ms is 3725 s and gives "62:05".
  /// </summary>
  private static string Clock(long ms) {
    long s = ms / 1000;
    return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
  }

  /// <summary>
  /// Refills the audio and subtitle combos from GetTracksJson and selects the tracks it marks.
  /// </summary>
  private void FillTracks(string tracksJson) {
    filling = true;
    // Only "Otomatik" (index 1) survives a refill; any other earlier choice falls back to "Kapalı"
    // unless the JSON marks a subtitle track sel.
    int subWas = subCombo.SelectedIndex;
    audioCombo.Items.Clear(); subCombo.Items.Clear();
    subCombo.Items.Add(new KeyValuePair<string,string>("no", "Kapalı"));
    subCombo.Items.Add(new KeyValuePair<string,string>("auto", "Otomatik"));
    subCombo.SelectedIndex = subWas == 1 ? 1 : 0;
    // Each track needs id, lang, codec, a string title, type and a bool sel. A type other than
    // "audio" goes to the subtitle combo, and a later sel in the same box overrides an earlier
    // one. For example, id 2, lang "tur", codec "aac" and an empty title give "2: tur aac".
    foreach (object o in (object[])json.DeserializeObject(tracksJson)) {
      var tr = (Dictionary<string,object>)o;
      string name = tr["id"] + ": " + tr["lang"] + " " + tr["codec"] + (((string)tr["title"]).Length > 0 ? " " + tr["title"] : "");
      ComboBox box = (string)tr["type"] == "audio" ? audioCombo : subCombo;
      box.Items.Add(new KeyValuePair<string,string>(tr["id"].ToString(), name));
      if ((bool)tr["sel"]) box.SelectedIndex = box.Items.Count - 1;
    }
    filling = false;
  }

  // ---------- indirmeler ----------

  private static string TitleFor(string url) {
    Uri u;
    // A path of /films/My%20Film.mp4 gives "My Film.mp4"; a path ending in '/' or a URL that is
    // not absolute gives an empty name, and then the URL itself is used.
    string name = Uri.TryCreate(url, UriKind.Absolute, out u) ? Path.GetFileName(Uri.UnescapeDataString(u.AbsolutePath)) : "";
    return name.Length > 0 ? name : url;
  }

  private void StartDownload(object request) {
    VODDownloader.StartDownload(json.Serialize(request), OnDownloadMessage);
  }

  /// <summary>
  /// Called on worker threads with "KIND|json"; the work is done on the UI thread.
  /// </summary>
  private void OnDownloadMessage(string msg) {
    // BeginInvoke throws InvalidOperationException when the handle is gone during close; the
    // message is then dropped.
    try { if (!IsDisposed) BeginInvoke((Action)(() => HandleDownloadMessage(msg))); } catch (InvalidOperationException) { }
  }

  private void HandleDownloadMessage(string msg) {
    // Splits at the first '|', so the JSON part may itself contain '|'; a message without '|'
    // fails in Substring.
    int bar = msg.IndexOf('|');
    string kind = msg.Substring(0, bar);
    var d = (Dictionary<string,object>)json.DeserializeObject(msg.Substring(bar + 1));
    // A missing id leaves id null, and Row returns null for it.
    object idObj; d.TryGetValue("id", out idObj);
    string id = idObj as string;
    if (kind == "DOWNLOAD_PROGRESS") {
      // A progress message for an id not yet listed adds a row from its id and title without
      // reloading. Speed is integer-divided by 1024, so 1536 shows as 1.
      ListViewItem row = Row(id) ?? AddRow(new DownloadItem { Id = id, Title = (string)d["title"] });
      row.SubItems[1].Text = "%" + d["percent"];
      row.SubItems[2].Text = (Convert.ToInt64(d["speed"]) / 1024) + " KB/s • " + d["conns"] + " bağlantı";
      return;
    }
    // Other kinds first rebuild the list from the stored state. Any kind other than COMPLETED or
    // PAUSED must carry an "error" key.
    ReloadList();
    ListViewItem r = Row(id);
    string state = kind == "DOWNLOAD_COMPLETED" ? "Tamamlandı" : kind == "DOWNLOAD_PAUSED" ? "Duraklatıldı" : (string)d["error"];
    if (r != null) r.SubItems[2].Text = state;
    // An error with no row to show it in (a bad request, an unknown size) goes to a message box.
    else if (kind == "DOWNLOAD_ERROR") MessageBox.Show(this, state, "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  }

  private ListViewItem Row(string id) {
    // Looks the item up by the key AddRow stores in Name; an unknown id gives null.
    return id == null ? null : list.Items[id];
  }

  private ListViewItem AddRow(DownloadItem item) {
    var row = new ListViewItem(new[] { item.Title ?? item.Url, "%" + item.Percent, item.IsCompleted ? "Tamamlandı" : "Yarım kaldı" });
    row.Name = item.Id; row.Tag = item;
    list.Items.Add(row);
    return row;
  }

  private void ReloadList() {
    // Every row is replaced, so the current selection is lost; BeginUpdate stops the list from
    // redrawing once per row.
    list.BeginUpdate();
    list.Items.Clear();
    foreach (DownloadItem item in json.Deserialize<List<DownloadItem>>(VODDownloader.GetDownloadsJson())) AddRow(item);
    list.EndUpdate();
  }

  private void OnSelected(Action<DownloadItem> action) {
    // Does nothing when no row is selected or the row carries no DownloadItem.
    if (list.SelectedItems.Count > 0 && list.SelectedItems[0].Tag is DownloadItem) action((DownloadItem)list.SelectedItems[0].Tag);
  }

  // ---------- güncelleme ----------

  private void ShowProgress(int percent) {
    // The installer may report progress from another thread, so the label update is marshalled to
    // the UI thread.
    try { BeginInvoke((Action)(() => status.Text = "%" + percent)); } catch (InvalidOperationException) { }
  }

  private void InstallDone(string error, bool ffmpeg) {
    if (error != null) { MessageBox.Show(this, error, "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
    status.Text = "Bileşen kuruldu.";
    // Only an FFmpeg install creates the player context, and only if OnLoaded could not.
    if (ffmpeg && ctx == IntPtr.Zero) ctx = MpvNative.Create(videoHost.Handle, StreamRelay.UserAgent);
  }

  // ---------- web görünümleri ----------

  private void OpenInPanel() {
    Uri u;
    if (!Uri.TryCreate(urlBox.Text.Trim(), UriKind.Absolute, out u)) return;
    // The site panel takes the list panel's bounds at the moment it opens; the host is passed
    // separately from the full address.
    site.Bounds = listPanel.Bounds;
    site.OpenSite(u.Host, u.ToString());
  }

  private void OpenInWindow() {
    Uri u;
    if (!Uri.TryCreate(urlBox.Text.Trim(), UriKind.Absolute, out u)) return;
    if (webForm == null || webForm.IsDisposed) webForm = new SecureWebForm(this, u.Host, u.ToString());
    else webForm.NavigateTo(u.ToString());
    webForm.ShowAndFocus();
  }
}
}
