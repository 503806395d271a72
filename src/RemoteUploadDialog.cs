/*
 * Shows a pairing dialog that asks a remote service for an upload session, displays its link and
 * QR image, and polls the service until a payload arrives or the session expires. A second dialog
 * shows staged progress for an update. The pairing flow runs in order: the Shown handler creates
 * the session, the Tick handler polls it with the session's read token, and FormClosed cancels
 * polling and deletes the session. The shared busy flag keeps the creation call and each poll from
 * overlapping, because the timer keeps firing while an awaited call is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MelmeVex {
public sealed class RemoteUploadDialog : Form {
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1500 };
    /// <summary>
    /// session stays null until creation succeeds. That both stops polling and makes the delete on
    /// close a no-op. expires is held in UTC.
    /// </summary>
    Dictionary<string, object> session; bool busy; DateTime expires;
    readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 70 };
    readonly PictureBox qr = new PictureBox { Dock = DockStyle.Left, Width = 310, SizeMode = PictureBoxSizeMode.Zoom };
    readonly TextBox link = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };
    public Dictionary<string, object> Payload;
    public RemoteUploadDialog(string code) {
        Text = "Távoli listafeltöltés · QR-kód"; Size = new Size(850, 560);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 12);
        BackColor = Color.FromArgb(13, 17, 27); ForeColor = Color.White;
        var help = new Label { Dock = DockStyle.Top, Height = 105, Text = "A telefon lehet másik városban. Fiók és belépés nem kell. M3U-fájl, listacím vagy Xtream-adatok tölthetők fel. Hagyd nyitva ezt az ablakot; a QR-kód 10 percig használható." };
        var codeLabel = new Label { Dock = DockStyle.Bottom, Height = 40, Text = "Aktiválási kód: " + code };
        Controls.Add(link); Controls.Add(qr); Controls.Add(status); Controls.Add(codeLabel); Controls.Add(help);
        Shown += async (s,e) => {
            try {
                busy = true;
                var created = await RemoteTransport.Call("POST", "/api/pair", CancellationToken.None, null, new Dictionary<string, object>());
                // The user may close the dialog while the POST is pending. FormClosed then ran
                // with session still null, so the new session is deleted here instead.
                if (IsDisposed) { await Remove(created); return; }
                session = created;
                link.Text = Json.S(session, "upload_url"); expires = DateTime.UtcNow.AddSeconds(Json.N(Json.S(session, "expiresIn")));
                var imageData = Convert.FromBase64String(Json.S(session, "qr_png"));
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream open for its whole lifetime. The copy lets the stream and the
                // temporary image be disposed here.
                using (var bytes = new MemoryStream(imageData)) using (var image = Image.FromStream(bytes)) qr.Image = new Bitmap(image);
                status.Text = "Várakozás a feltöltésre…"; timer.Start();
            } catch { if (!IsDisposed) status.Text = "A feltöltő nem érhető el. Zárd be, és kérj új QR-kódot."; }
            finally { busy = false; }
        };
        timer.Tick += async (s,e) => {
            if (busy || session == null) return;
            // Expiry is checked locally before each poll, so an expired session is never queried.
            if (DateTime.UtcNow >= expires) { timer.Stop(); qr.Visible = false; status.Text = "A QR-kód lejárt. Kérj új kódot."; return; }
            busy = true;
            try {
                var response = await RemoteTransport.Call("GET", "/api/pair/" + Json.S(session, "id"), cancel.Token, Json.S(session, "readToken"), null);
                if (IsDisposed) return;
                // Only a dictionary-valued payload ends the dialog. Any other response just waits
                // for the next tick, 1.5 seconds later.
                if (response.TryGetValue("payload", out object prepared) && prepared is Dictionary<string, object> payload) {
                    Payload = payload;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            } catch (InvalidOperationException) {
                if (IsDisposed) return;
                timer.Stop(); qr.Visible = false; status.Text = "A QR-kód lejárt.";
            }
            catch { if (!IsDisposed) status.Text = "Kapcsolódás újra…"; }
            finally { busy = false; }
        };
        FormClosed += async (s,e) => {
            // Cancelling stops a pending poll. The delete below passes no token, so it still runs
            // after this cancel.
            timer.Stop(); timer.Dispose(); cancel.Cancel();
            if (qr.Image != null) qr.Image.Dispose();
            await Remove(session);
        };
    }
    /// <summary>
    /// Failures are swallowed because the dialog is closing or already closed and has no place to
    /// report them.
    /// </summary>
    static async Task Remove(Dictionary<string, object> value) {
        if (value == null) return;
        try { await RemoteTransport.Call("DELETE", "/api/pair/" + Json.S(value, "id"), CancellationToken.None, Json.S(value, "readToken"), null); } catch {}
    }
}
public sealed class UpdateProgressDialog : Form {
    readonly Label steps = new Label { Dock = DockStyle.Top, Height = 100 };
    readonly Label message = new Label { Dock = DockStyle.Fill };
    readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 24 };
    public UpdateProgressDialog() {
        Text = "MelmeVex frissítése"; Size = new Size(620, 300);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 12);
        BackColor = Color.FromArgb(13, 17, 27); ForeColor = Color.White; Padding = new Padding(24);
        var cancelButton = new Button { Text = "Mégse", Dock = DockStyle.Bottom, Height = 40 }; cancelButton.Click += (s, e) => Close();
        Controls.Add(message); Controls.Add(bar); Controls.Add(steps); Controls.Add(cancelButton); Report(1, -1, "Kapcsolódás…");
    }
    public void Report(int stage, int percent, string text) {
        if (IsDisposed) return;
        // Each stage marks earlier steps done and its own step active. For example, stage 2 shows
        // done, active, pending.
        steps.Text = (stage > 1 ? "✓ " : "▶ ") + "Letöltés\n" + (stage > 2 ? "✓ " : stage == 2 ? "▶ " : "○ ") + "Csomag ellenőrzése\n" + (stage == 3 ? "▶ " : "○ ") + "Átadás a telepítőnek";
        message.Text = text; bar.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // A negative percent shows a marquee and leaves the value unchanged. Other values are
        // clamped, so 130 shows as 100.
        if (percent >= 0) bar.Value = Math.Max(0, Math.Min(100, percent));
    }
}
}
