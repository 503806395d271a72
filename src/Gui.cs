/*
 * Shows the device's license state in a dialog and lets the user refresh it or open the pairing
 * and payment page, while polling every ten seconds. It also sends JSON requests to a service root
 * that can be set in configuration, turning each reply into a dictionary. A remote playlist
 * payload is turned into a saved source, and version strings are compared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeVex
{
    public sealed class LicenseDialog : Form
    {
        public LicenseDialog(WindowsLicense license, Color bg, Color card, Color accent)
        {
            Text = "MelmeVex · Licenc és fizetés"; Size = new Size(640, 360); MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent; BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 12);
            var text = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), AutoEllipsis = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(16) };
            var refresh = new SoftButton(() => accent, () => card) { Text = "Állapot frissítése", Size = new Size(180, 42), BackColor = card, ForeColor = Color.White };
            var pay = new SoftButton(() => accent, () => card) { Text = "Kód / Fizetés", Size = new Size(180, 42), BackColor = card, ForeColor = Color.White };
            Controls.Add(text); Controls.Add(panel);
            panel.Controls.Add(refresh); panel.Controls.Add(pay);
            // Rebuilds the text from the license's current Code, Description and Error each time,
            // so it shows the latest refresh; a non-empty Error replaces the help text.
            Action display = () => text.Text = "www.app-service.example\n\nEszközkód: " + license.Code + "\n" + license.Description + "\n\n" + (license.Error.Length > 0 ? license.Error : "A Kód / Fizetés gomb megnyitja a webes párosítást.\nKóddal és fizetéssel aktiválhatsz, fiók nélkül. Listát is feltölthetsz.");
            // The button stays disabled while the refresh is awaited, so repeated clicks cannot
            // start overlapping refreshes.
            refresh.Click += async (s, e) => { refresh.Enabled = false; await license.Refresh(); display(); refresh.Enabled = true; };
            pay.Click += async (s, e) =>
            {
                pay.Enabled = false;
                // Whatever Pair returns is opened with Process.Start. A failure in either call
                // shows license.Error, and finally re-enables the button either way.
                try { Process.Start(await license.Pair()); }
                catch { text.Text = "A fizetési oldal nem nyitható meg. " + license.Error; }
                finally { pay.Enabled = true; }
            };
            // This WinForms timer ticks on the UI thread, so the handler can update the label
            // directly; it is started only after the first refresh in Shown.
            var poll = new System.Windows.Forms.Timer { Interval = 10000 };
            // The dialog may close while the refresh is awaited, so the label is updated only if
            // the form still exists.
            poll.Tick += async (s, e) => { await license.Refresh(); if (!IsDisposed) display(); };
            // Stored state is shown at once, then refreshed and redrawn before polling starts.
            Shown += async (s, e) => { display(); await license.Refresh(); if (!IsDisposed) { display(); poll.Start(); } };
            FormClosed += (s, e) => poll.Dispose();
        }
    }

    public static class RemoteTransport
    {
        /// <summary>
        /// The service and the update download default to the product's servers; the appSettings
        /// ServiceRoot and UpdateDownload of MelmeVex.exe.config point them elsewhere.
        /// </summary>
        public static readonly string Root = System.Configuration.ConfigurationManager.AppSettings["ServiceRoot"] ?? "https://app-service.example";
        public static readonly string UpdateDownload = System.Configuration.ConfigurationManager.AppSettings["UpdateDownload"] ?? "https://updates.example/download/windows";
        public static async Task<Dictionary<string, object>> Call(string method, string path, CancellationToken cancel, string token = null, object body = null, string device = null, string secret = null)
        {
            // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of
            // being followed.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            using (var message = new HttpRequestMessage(new HttpMethod(method), Root + path))
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                if (token != null) message.Headers.Add("X-Vibe-Token", token);
                // A device ID always comes with a bearer header built from secret.
                if (device != null) { message.Headers.Add("X-Device-ID", device); message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret); }
                if (body != null) message.Content = new StringContent(Json.Stringify(body), System.Text.Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    // 410 is checked before EnsureSuccessStatusCode so callers get a distinct
                    // "expired" error instead of an HttpRequestException.
                    if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new InvalidOperationException("expired");
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[16384]; int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                        {
                            // The 40 MiB limit (41,943,040 bytes) is checked before each write.
                            // For example, 41,930,000 buffered bytes plus a 16,384-byte read gives
                            // 41,946,384, so it throws.
                            if (output.Length + read > 41943040L) throw new IOException("Too large");
                            output.Write(buffer, 0, read);
                        }
                        return Json.Object(System.Text.Encoding.UTF8.GetString(output.ToArray()));
                    }
                }
            }
        }
        /// <summary>
        /// The payload type "url" or "account" builds a source from an address; "text" stores the
        /// playlist inline. Any other type throws IOException, and temporary is set only for text.
        /// </summary>
        public static Saved Source(Dictionary<string, object> payload, out string temporary)
        {
            temporary = null; var kind = Json.S(payload, "type");
            if (kind == "url") return Provider.FromAddress(Json.S(payload, "url"), "", "");
            if (kind == "account") { var a = payload["account"] as Dictionary<string, object>; if (a == null) throw new IOException(); return Provider.FromAddress(Json.S(a, "base"), Json.S(a, "user"), Json.S(a, "password")); }
            if (kind != "text") throw new IOException();
            var text = Json.S(payload, "text");
            // Text over 32 MiB of UTF-8, or with no entries ParseM3u can find, is rejected before
            // anything touches the disk.
            if (System.Text.Encoding.UTF8.GetByteCount(text) > 33554432 || Provider.ParseM3u(text).Count == 0) throw new IOException("Invalid playlist");
            Directory.CreateDirectory(Storage.DirectoryPath);
            // Only the path is made here; the text travels in RemoteText. The GUID in "N" form is
            // 32 hex digits, so each call gets a distinct name.
            temporary = Path.Combine(Storage.DirectoryPath, "remote-" + Guid.NewGuid().ToString("N") + ".m3u");
            return new Saved { Address = temporary, RemoteText = text };
        }
        /// <summary>
        /// True only if both strings parse and the given version is strictly greater; Version
        /// compares each part as a number, so 1.10 beats 1.9.
        /// </summary>
        public static bool Newer(string version) { Version a, b; return Version.TryParse(version, out a) && Version.TryParse(AppVersion.Current, out b) && a > b; }
    }
}
