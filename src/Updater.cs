/*
 * Checks a signed update manifest fetched from the app's manifest URL and, if the user agrees,
 * installs a newer version. Each package (the main one, plus an engine package when the installed
 * engine version differs) is downloaded, its SHA-256 compared with the manifest, and it is
 * extracted to a temp folder. The new executable is then launched with /apply-update, the install
 * folder and this process id, and the app exits. Parse turns the JSON into a Manifest with
 * regexes, VerifySignature checks an RSA signature over a fixed newline-joined field list, and
 * ResolveZipUrl only allows the manifest's own scheme and host. A static path reuses the same
 * manifest, signature and hash checks to install an extra component ("ffmpeg" or "yt") into a
 * per-user folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ProIPTVPlayer
{
    /// <summary>
    /// Kendi kendini güncelleme (Squirrel/Velopack yerine — sade WebClient+ZIP):
    ///   1) version.json denetle (sürüm karşılaştır)
    ///   2) yeni sürümü (zip) indir, SHA-256 doğrula
    ///   3) geçici klasöre çıkar, /apply-update komutuyla yeni kopyayı başlatıp
    ///      mevcut process'i kapat.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Parent window for every message box and for the progress dialog.
        /// </summary>
        private readonly Form owner;
        /// <summary>
        /// Set for the whole run of CheckAsync, including the download, so a second call made
        /// meanwhile returns at once; it is a plain bool with no lock, so it only guards repeat
        /// calls on the same thread.
        /// </summary>
        private bool busy;
        // Güncelleme bildirimi imzasını doğrulayan açık anahtar.
        // Manifest imzasız/geçersizse güncelleme KABUL EDİLMEZ.
        private const string UpdatePublicKeyXml =
            "<RSAKeyValue><Modulus>" +
            "rVg6AdwcdkNoAWK5UX6AFMhGsGy3Lrmhb2uxC2TQQVnBICTK1U+OOp1iWW5Q9DpQowi69774bohVFlxBR1+vKgK2Y1/IvdS9y" +
            "2SC9/nox4LCq9LWHU5+VzwAHHKkTr6RoGfI4nqujSWAINt2ff51cDCbOZvEcR8daaDPsGFjrgVjvgkUECegmq7STCYyrutWJL" +
            "JJ4H0lW5Is1j3TeNjXUk+oo74uQ+EqlqNpMFjA43DP+6/cLLJbQ0yI+1M2XILDCwIZ+G7L91vCqMQWKNZ2lw3tnKwJwzZtfyt" +
            "rsZRoQsSYNLqrUIvolsJDVBzX5aO1wlwv4T2uF9+vUjaDoSk5OORRRSReQBx2jWhBMQwaTNmau8ilnrxZjqhNioNftcjYES9c" +
            "1NbxnZuBWJZzfMwkI9Caw0WEZLSJ8o+TyFFHvvPP2/pOyReXZpl0UZXMg9Fqa55HRojtqPgaujlgsse2mfa5dERTOaaHAIjY" +
            "qDmmA3zADs6eJkSk60TYN80UicpN" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public Updater(Form owner) { this.owner = owner; }

        // İmzalı manifest alanları (sırası imzalayan araçla BİREBİR aynı olmalı).
        private static string CanonicalForSignature(Manifest m)
        {
            // The signed text is these thirteen values joined by "\n", with nulls as empty and
            // Mandatory as "true"/"false"; Notes, the sizes and the signature fields are not
            // covered. Parse lowercases the hash fields before they reach here, so the signer must
            // use lowercase hex for them.
            return string.Join("\n", new string[] {
                m.Version ?? "", m.Zip ?? "", m.Sha256 ?? "",
                m.EngineVersion ?? "", m.EngineZip ?? "", m.EngineSha256 ?? "",
                m.FfVersion ?? "", m.FfZip ?? "", m.FfSha256 ?? "",
                m.YtVersion ?? "", m.YtZip ?? "", m.YtSha256 ?? "",
                m.Mandatory ? "true" : "false" });
        }

        /// <summary>
        /// Accepts the manifest only if Signature4 is a base64 RSA signature, made with SHA-256,
        /// over the UTF-8 bytes of the canonical text, checked against the embedded public key.
        /// </summary>
        private static bool VerifySignature(Manifest m)
        {
            try
            {
                // An empty signature is rejected before any crypto work.
                if (string.IsNullOrEmpty(m.Signature4)) return false; // zorunlu
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(UpdatePublicKeyXml);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(CanonicalForSignature(m));
                    // Malformed base64 throws here, and the catch below turns it into false, as it
                    // does for any other failure.
                    byte[] sig = Convert.FromBase64String(m.Signature4);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        // Yüklü mpv oynatma motorunun sürümü (exe'nin yanındaki mpv\mpv-version.txt
        // — motor paketini kuranın yazdığı dosya). Boş ise sürüm bilinmiyor.
        private static string InstalledEngineVersion()
        {
            try
            {
                // The path is relative to the running executable's folder. A missing or unreadable
                // file gives "", which never equals a non-empty EngineVersion, so the engine
                // package is then downloaded.
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mpv", "mpv-version.txt");
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "";
            }
            catch { return ""; }
        }

        // Bu güncellemede motor paketi de var VE sürüm farklıysa motor paketi indirilir.
        private static bool NeedsEnginePackage(Manifest m)
        {
            // Any difference counts, not just a newer one: installed "0.38" against manifest
            // "0.39" gives true, and so does "0.40" against "0.39". Without both an engine version
            // and an engine zip, the package is skipped.
            return !string.IsNullOrEmpty(m.EngineVersion)
                && !string.IsNullOrEmpty(m.EngineZip)
                && !string.Equals(InstalledEngineVersion(), m.EngineVersion, StringComparison.Ordinal);
        }

        private static int CompareVersions(string a, string b)
        {
            Version va, vb;
            if (!Version.TryParse(a, out va)) va = new Version(0, 0);
            if (!Version.TryParse(b, out vb)) vb = new Version(0, 0);
            return va.CompareTo(vb);
        }

        // --- Manifest ayrıştırma (System.Web.Extensions şart DEĞİL: regex ile) ---
        private class Manifest
        {
            /// <summary>
            /// Fields filled by Parse. Hashes are lowercase, and strings from Parse are never null
            /// except Version and Zip.
            /// </summary>
            public string Version, Zip, Sha256, Notes;
            public string EngineVersion, EngineZip, EngineSha256, Signature, Signature2;
            public string FfVersion, FfZip, FfSha256, Signature3;
            public long FfSize;
            public string YtVersion, YtZip, YtSha256, Signature4;
            public long YtSize;
            public long Size, EngineSize;
            public bool Mandatory;
        }

        private static string JsonString(string json, string key)
        {
            Match m = Regex.Match(json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            return Regex.Unescape(m.Groups[1].Value);
        }

        /// <summary>
        /// Captures an unquoted token up to the next comma, closing brace or whitespace: "size":
        /// 1234, gives "1234". A quoted number would be captured with its quotes, fail to parse,
        /// and become 0.
        /// </summary>
        private static string JsonRaw(string json, string key)
        {
            Match m = Regex.Match(json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*([^,}\\s]+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Returns null when version or zip is missing or when sha256, once lowercased, is not 64
        /// hex digits. The engine hash must also be valid whenever engineZip is set. Component
        /// fields and sizes are not validated here; a size that fails to parse stays 0 because
        /// TryParse sets its out value to 0 on failure.
        /// </summary>
        private static Manifest Parse(string json)
        {
            Manifest m = new Manifest();
            m.Version = JsonString(json, "version");
            m.Zip = JsonString(json, "zip");
            m.Sha256 = (JsonString(json, "sha256") ?? "").ToLowerInvariant();
            m.Notes = JsonString(json, "notes") ?? "";
            long.TryParse(JsonRaw(json, "size") ?? "0", out m.Size);
            m.Mandatory = (JsonRaw(json, "mandatory") ?? "false") == "true";
            // İsteğe bağlı motor paketi alanları (yoksa boş kalır → motor paketi atlanır)
            m.EngineVersion = JsonString(json, "engineVersion") ?? "";
            m.EngineZip = JsonString(json, "engineZip") ?? "";
            m.EngineSha256 = (JsonString(json, "engineSha256") ?? "").ToLowerInvariant();
            m.Signature = JsonString(json, "signature") ?? "";
            m.Signature2 = JsonString(json, "signature2") ?? "";
            m.Signature3 = JsonString(json, "signature3") ?? "";
            m.Signature4 = JsonString(json, "signature4") ?? "";
            // İsteğe bağlı bileşen (yt / ffmpeg) paket alanları
            m.YtVersion = JsonString(json, "ytVersion") ?? "";
            m.YtZip = JsonString(json, "ytZip") ?? "";
            m.YtSha256 = (JsonString(json, "ytSha256") ?? "").ToLowerInvariant();
            long.TryParse(JsonRaw(json, "ytSize") ?? "0", out m.YtSize);
            m.FfVersion = JsonString(json, "ffVersion") ?? "";
            m.FfZip = JsonString(json, "ffZip") ?? "";
            m.FfSha256 = (JsonString(json, "ffSha256") ?? "").ToLowerInvariant();
            long.TryParse(JsonRaw(json, "ffSize") ?? "0", out m.FfSize);
            long.TryParse(JsonRaw(json, "engineSize") ?? "0", out m.EngineSize);
            // An engine zip with a bad or missing hash makes the whole manifest invalid, not just
            // the engine part.
            if (m.EngineZip.Length > 0 && !Regex.IsMatch(m.EngineSha256, "^[0-9a-f]{64}$"))
                return null;
            if (string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Zip)
                || !Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$"))
                return null; // geçersiz manifest → sahte indirme reddedilir
            return m;
        }

        // Göreli zip adı manifest URL'sine göre çözümlenir; farklı host açılmaz.
        private static Uri ResolveZipUrl(string zip)
        {
            // A relative name is resolved against the manifest URL's folder, so "app.zip" lands
            // next to the manifest. An absolute URL with a different scheme or host resolves but
            // is refused with null.
            Uri manifest = new Uri(AppInfo.UpdateManifestUrl);
            Uri url;
            if (!Uri.TryCreate(manifest, zip, out url)) return null;
            if (url.Scheme != manifest.Scheme || !string.Equals(url.Host, manifest.Host, StringComparison.OrdinalIgnoreCase))
                return null;
            return url;
        }

        /// <summary>
        /// Thin wrapper that installs the "ffmpeg" component.
        /// </summary>
        public static Task<string> InstallFfmpegAsync(Action<int> progress)
        {
            return InstallComponentAsync("ffmpeg", progress);
        }

        // "ffmpeg" veya "yt" bileşenini güncelleme bildirimindeki bilgiyle indirir,
        // doğrular ve kullanıcı klasörüne kurar. Başarıda null, aksi hâlde hata mesajı döner.
        public static async Task<string> InstallComponentAsync(string kind, Action<int> progress)
        {
            // The GUID makes the temp folder unique per call. The finally block removes it on
            // every return path, whether it succeeds or fails.
            string tmpBase = Path.Combine(Path.GetTempPath(), "PlayTimeTwoo-ffmpeg-" + Guid.NewGuid().ToString("N"));
            try
            {
                // 1) manifest (imzalı)
                string json = await Task.Run(() =>
                {
                    // The Ticks query value makes every request URL unique, so a cached manifest
                    // is not reused.
                    using (WebClient wc = new WebClient())
                    {
                        AppInfo.AddAuthHeader(wc);
                        wc.Headers[HttpRequestHeader.UserAgent] = "PlayTimeTwoo-Windows/1.8.96";
                        wc.Encoding = System.Text.Encoding.UTF8;
                        return wc.DownloadString(AppInfo.UpdateManifestUrl
                            + "?t=" + DateTime.UtcNow.Ticks);
                    }
                });
                // The main package fields must be valid here even though only component fields are
                // used.
                Manifest m = Parse(json);
                if (m == null)
                    return "Video motoru bilgisi sunucuda bulunamadı.";
                // kind "yt" ise yt paketi, değilse FFmpeg paketi
                bool isYt = kind == "yt";
                // Any kind other than "yt" falls through to the ffmpeg fields.
                string compZip = isYt ? m.YtZip : m.FfZip;
                string compSha = isYt ? m.YtSha256 : m.FfSha256;
                long compSize = isYt ? m.YtSize : m.FfSize;
                string compKind = isYt ? "yt" : "ffmpeg";
                // The file whose presence proves the package layout, relative to the component
                // folder: jre\bin\java.exe for yt, ffmpeg.exe otherwise.
                string compExe = isYt
                    ? (Path.Combine("jre", "bin", "java.exe"))
                    : "ffmpeg.exe";
                string compDest = isYt ? YtManager.UserDir : FfmpegManager.UserDir;
                if (m == null || string.IsNullOrEmpty(compZip)
                    || !Regex.IsMatch(compSha ?? "", "^[0-9a-f]{64}$"))
                    return "Video motoru bilgisi sunucuda bulunamadı.";
                // The signature is checked only after the component fields are confirmed to be
                // present.
                if (!VerifySignature(m))
                    return "Video motoru bildirimi doğrulanamadı (imza geçersiz).";
                Uri url = ResolveZipUrl(compZip);
                if (url == null) return "Video motoru adresi geçersiz.";

                Directory.CreateDirectory(tmpBase);
                string zipPath = Path.Combine(tmpBase, "ffmpeg.zip");

                // 2) indir + SHA-256 doğrula
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = "PlayTimeTwoo-Windows/1.8.96";
                        wc.DownloadProgressChanged += (s, e) =>
                        {
                            // When the server sends no length, TotalBytesToReceive is not positive
                            // and the manifest size is used instead. With neither, no progress is
                            // reported. The value is capped at 99 so that 100 only appears after
                            // copying; 50 MB of 200 MB reports 25.
                            long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : compSize;
                            if (total > 0 && progress != null)
                                progress((int)Math.Min(99, e.BytesReceived * 100 / total));
                        };
                        // Network or file errors from the download become a message through the
                        // catch below.
                        await wc.DownloadFileTaskAsync(url, zipPath);
                    }
                }
                catch (Exception ex) { return "Video motoru indirilemedi: " + ex.Message; }

                // Hashing runs on the thread pool. BitConverter gives "AB-CD-...", and after the
                // dashes are removed and the text is lowercased it matches the lowercased manifest
                // hash.
                string sha = await Task.Run(() =>
                {
                    using (SHA256 sha256 = SHA256.Create())
                    using (FileStream fs = File.OpenRead(zipPath))
                        return BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                });
                if (sha != compSha)
                    return "İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor).";

                // 3) ayıkla + kurulu yere kopyala (arka plan iş parçacığı)
                string extract = Path.Combine(tmpBase, "x");
                // ExtractToDirectory fails if a file already exists, which cannot happen in this
                // fresh per-call folder.
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extract));
                // The zip must contain a top-level folder named after the component.
                string srcDir = Path.Combine(extract, compKind);
                if (!File.Exists(Path.Combine(srcDir, compExe)))
                    return "İndirilen paket geçersiz.";
                await Task.Run(() =>
                {
                    // yt paketi eski kurulumun üzerine değil, temiz klasöre kurulur
                    if (kind == "yt" && Directory.Exists(compDest))
                    {
                        // An old yt folder is removed first so that files left from a previous
                        // version do not remain. A failed delete is ignored, and the copy below
                        // overwrites what is left.
                        try { Directory.Delete(compDest, true); } catch { }
                    }
                    foreach (string f in Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories))
                    {
                        // The relative path comes from stripping the source prefix:
                        // ...\x\ffmpeg\bin\a.dll becomes bin\a.dll under the destination.
                        string rel = f.Substring(srcDir.Length).TrimStart('\\');
                        string to = Path.Combine(compDest, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(f, to, true);
                    }
                });
                if (progress != null) progress(100);
                return null;
            }
            catch (Exception ex) { return "Video motoru indirilemedi: " + ex.Message; }
            finally { try { if (Directory.Exists(tmpBase)) Directory.Delete(tmpBase, true); } catch { } }
        }

        /// <summary>
        /// The flow runs in this order: fetch, parse, compare versions, verify the signature,
        /// resolve URLs, ask the user, then install. Manual controls whether "up to date" and error
        /// messages are shown. Automatic checks stay silent. Because the method is async void,
        /// every exception is caught here.
        /// </summary>
        public async void CheckAsync(bool manual)
        {
            if (busy) return;
            busy = true;
            try
            {
                string json = await Task.Run(() =>
                {
                    using (WebClient wc = new WebClient())
                    {
                        AppInfo.AddAuthHeader(wc);
                        wc.Headers[HttpRequestHeader.UserAgent] = "PlayTimeTwoo-Windows/1.8.96";
                        wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                        wc.Encoding = System.Text.Encoding.UTF8;
                        // The hardware code, the current version and a cache-busting tick value
                        // are sent as escaped query parameters.
                        string hwEsc = Uri.EscapeDataString(AppInfo.GetHardwareCode(0));
                        return wc.DownloadString(AppInfo.UpdateManifestUrl
                            + "?hwcode=" + hwEsc
                            + "&v=" + Uri.EscapeDataString("1.8.96")
                            + "&t=" + DateTime.UtcNow.Ticks);
                    }
                });

                Manifest m = Parse(json);
                // A manifest that is missing or invalid is reported as "up to date", the same as
                // one with no newer version.
                if (m == null || CompareVersions(m.Version, "1.8.96") <= 0)
                {
                    if (manual)
                        MessageBox.Show(owner, "Program güncel (sürüm 1.8.96).",
                            "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The signature is checked only once a newer version has been offered.
                if (!VerifySignature(m))
                {
                    if (manual)
                        MessageBox.Show(owner, "Güncelleme bildirimi doğrulanamadı (imza geçersiz). " +
                            "Güvenliğiniz için güncelleme yapılmadı.", "Pro Play Star v.2027",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Uri zipUrl = ResolveZipUrl(m.Zip);
                // An unusable package URL ends the check without any message, even for a manual
                // check.
                if (zipUrl == null || (NeedsEnginePackage(m) && ResolveZipUrl(m.EngineZip) == null))
                    return;
                if (m.Mandatory)
                    m.Mandatory = false; // güncelleme her zaman sorulur, zorunlu engel yok
                // Example of the size text: 40 MB + 20 MB = 62914560 bytes, shown as "(60.0 MB)".
                // The engine size counts only when its package will be fetched.
                long dlTotal = m.Size + (NeedsEnginePackage(m) ? m.EngineSize : 0L);
                string sizeText = dlTotal > 0 ? "  (" + (dlTotal / 1048576.0).ToString("0.0") + " MB)" : "";
                string text = "Pro Play Star v.2027 " + m.Version + " yayınlandı (yüklü sürüm: 1.8.96)." + sizeText
                    + (m.Notes.Length > 0 ? "\n\n" + m.Notes : "")
                    + "\n\nŞimdi güncellensin mi? (Program kapanıp yeni sürümle yeniden açılacak)";
                // Only Yes continues. Closing the dialog counts as No.
                DialogResult r = MessageBox.Show(owner, text, "Yeni Sürüm Mevcut", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r != DialogResult.Yes) return;

                // Awaited inside the try so that busy stays true until the install starts or
                // fails.
                await DownloadAndInstall(m, zipUrl);
            }
            catch (Exception ex)
            {
                if (manual) MessageBox.Show(owner, "Güncelleme denetlenemedi: " + ex.Message,
                        "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { busy = false; }
        }

        private async Task DownloadAndInstall(Manifest m, Uri zipUrl)
        {
            // The folder name is fixed, so leftovers from an earlier attempt are deleted first,
            // and a failed delete is ignored.
            string tmpDir = Path.Combine(Path.GetTempPath(), "PlayTimeTwoo-update");
            try
            {
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            }
            catch { }
            Directory.CreateDirectory(tmpDir);
            string zipPath = Path.Combine(tmpDir, "update.zip");
            string extractDir = Path.Combine(tmpDir, "files");

            // basit ilerleme penceresi
            Form wait = new Form();
            wait.Text = "Güncelleme indiriliyor - " + m.Version;
            wait.Size = new System.Drawing.Size(460, 140);
            wait.FormBorderStyle = FormBorderStyle.FixedDialog;
            wait.StartPosition = FormStartPosition.CenterParent;
            // With no control box the user cannot close the dialog. Since it is shown modeless,
            // the awaits below keep the UI responsive.
            wait.MaximizeBox = false; wait.MinimizeBox = false; wait.ControlBox = false; wait.ShowInTaskbar = false;
            ProgressBar bar = new ProgressBar();
            // The bar's maximum is 1000 so progress moves in tenths of a percent.
            bar.Dock = DockStyle.Top; bar.Height = 26; bar.Maximum = 1000;
            Label lbl = new Label();
            lbl.Dock = DockStyle.Fill;
            lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lbl.Text = "Sunucuya bağlanılıyor...";
            wait.Controls.Add(lbl);
            // The bar is added last, so it docks first at the top and the label fills the space
            // left.
            wait.Controls.Add(bar);
            wait.Show(owner);

            try
            {
                // Throws on a download error or a hash mismatch. Either way the catch below shows
                // the message and removes the temp folder.
                await DownloadVerified(zipUrl, zipPath, m.Sha256, m.Size, bar, lbl, "");
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir));
                // The main package must have the executable at its root, because
                // RunInstallerAndExit launches it from there.
                if (!File.Exists(Path.Combine(extractDir, "PlayTimeTwoo.exe")))
                    throw new InvalidDataException("Güncelleme paketi geçersiz (PlayTimeTwoo.exe bulunamadı).");

                // Motor paketi gerekiyorsa indirilip doğrulanır ve çıkarılan
                // güncelleme dosyalarının mpv klasörüne kopyalanır.
                if (NeedsEnginePackage(m))
                {
                    string enginePath = Path.Combine(tmpDir, "engine.zip");
                    Uri engineUrl = ResolveZipUrl(m.EngineZip);
                    if (engineUrl == null) throw new InvalidDataException("Oynatıcı paketi adresi geçersiz.");
                    await DownloadVerified(engineUrl, enginePath, m.EngineSha256, m.EngineSize,
                        bar, lbl, "Oynatıcı motoru: ");
                    // The engine is extracted into a sibling folder so it does not mix with the
                    // main files. It must contain mpv\libmpv-2.dll.
                    await Task.Run(() =>
                        ZipFile.ExtractToDirectory(enginePath, extractDir + "_mpv"));
                    string engineSrc = Path.Combine(extractDir + "_mpv", "mpv");
                    if (!File.Exists(Path.Combine(engineSrc, "libmpv-2.dll")))
                        throw new InvalidDataException("Oynatıcı paketi geçersiz (libmpv-2.dll bulunamadı).");
                    // The engine files are copied into the new package's mpv folder, so they reach
                    // the install folder along with the other files.
                    await Task.Run(() =>
                        CopyDirectory(engineSrc, Path.Combine(extractDir, "mpv")));
                }

                // The dialog is closed before the new process starts, because the next call exits
                // the app.
                wait.Close();
                RunInstallerAndExit(extractDir, tmpDir);
            }
            catch (Exception ex)
            {
                // Any failure at any step ends up here: the user sees the reason and the temp
                // folder is removed.
                try { wait.Close(); } catch { }
                MessageBox.Show(owner, "Güncelleme yapılamadı: " + ex.Message,
                    "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                try { Directory.Delete(tmpDir, true); } catch { }
            }
        }

        // Paketi indir + SHA-256 doğrula.
        private static async Task DownloadVerified(Uri url, string path, string sha256, long expectedSize,
            ProgressBar bar, Label lbl, string prefix)
        {
            // Downloads to path, showing progress on the bar and label, then hashes the file. If
            // the hash differs from the expected lowercase hex, it throws InvalidDataException and
            // leaves the file in place. The expected size is used only for progress when the
            // server sends no length.
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "PlayTimeTwoo-Windows/1.8.96";
                wc.DownloadProgressChanged += (s, e) =>
                {
                    long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : expectedSize;
                    if (total > 0)
                    {
                        // For example, 15 MB of 60 MB sets the bar to 250 and the label to the
                        // prefix followed by "%25  •  15.0 / 60.0 MB".
                        bar.Value = (int)Math.Min(1000, e.BytesReceived * 1000 / total);
                        lbl.Text = String.Format("{3}%{0}  •  {1:0.0} / {2:0.0} MB", e.BytesReceived * 100 / total,
                            e.BytesReceived / 1048576.0, total / 1048576.0, prefix);
                    }
                };
                await wc.DownloadFileTaskAsync(url, path);
            }
            lbl.Text = prefix + "Doğrulanıyor...";
            string sha = await Task.Run(() =>
            {
                using (SHA256 hasher = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                    return BitConverter.ToString(hasher.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            });
            // An ordinal comparison, which works because both sides are lowercase hex.
            if (sha != sha256)
                throw new InvalidDataException("İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor). Güvenliğiniz için kurulmadı.");
        }

        /// <summary>
        /// Copies the whole tree, creating subfolders and overwriting existing files. The relative
        /// path comes from cutting src's length off each file path, so src must not end in a
        /// backslash.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(src.Length).TrimStart('\\');
                string to = Path.Combine(dst, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        }

        /// <summary>
        /// Writes and deletes a probe file with a unique name. Any exception (access denied,
        /// missing folder) means the folder is not writable.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                string t = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(t, "x");
                File.Delete(t);
                return true;
            }
            catch { return false; }
        }

        private void RunInstallerAndExit(string sourceDir, string workDir)
        {
            // The trailing backslash is trimmed because a quoted argument ending in \" would
            // escape its closing quote when the command line is parsed.
            string target = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            int pid = Process.GetCurrentProcess().Id;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(sourceDir, "PlayTimeTwoo.exe");
            // The arguments are /apply-update, the quoted install folder and this process's id.
            psi.Arguments = "/apply-update \"" + target + "\" " + pid;
            psi.WorkingDirectory = sourceDir;
            // "runas" needs UseShellExecute to be true. If the user refuses the elevation prompt,
            // Process.Start throws and the catch below reports it.
            if (!CanWrite(target))
            {
                // Kurulum klasörüne yazılamıyorsa yönetici yetkisiyle başlat.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            else psi.UseShellExecute = false;
            // On failure the app keeps running and the temp folder is left in place.
            try { Process.Start(psi); }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Güncelleme başlatılamadı: " + ex.Message,
                    "Pro Play Star v.2027", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Exit is called only after the new process has started.
            Application.Exit();
        }
    }
}
