/*
 * Keeps the player in step with a web playlist service and updates the player itself.
 * SyncWebPlaylists first sends any acknowledgement still pending in saved.WebAck. It then asks for
 * playlists changed since saved.WebRevision and imports the payload of the row whose id matches
 * the reply's active id. ScheduleUpdateCheck throttles release checks and asks the user before
 * downloading. While DownloadUpdate fetches the installer, a progress dialog is shown, and closing
 * that dialog cancels the download. DownloadUpdate streams the installer to a fresh file, limits
 * its size, checks its SHA-256 and deletes the file on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace MelmeVex {
public sealed partial class MainForm : Form {
  /// <summary>
  /// Errors are swallowed, so an acknowledgement that fails here is not retried by this method.
  /// </summary>
  async void AckWebRevision(long revision) {
    try {
      await license.WebCall("POST", "/api/device/playlists/ack", new { revision = revision, waiting_only = false }, lifetime.Token);
    } catch {
    }
  }
  async void SyncWebPlaylists() {
    // Because this is async void, webSyncBusy is the only thing that stops overlapping runs.
    if (kind == "local" || testing || closing || loading || remoteDialog || webSyncBusy || license.Code.Length == 0) return;
    lastWebSync = DateTime.UtcNow; webSyncBusy = true;
    try {
      try {
        // A value of -1 means nothing is pending. The value is cleared and saved only after the
        // call succeeds, so a failed send is retried on the next sync.
        if (saved.WebAck >= 0) {
          await license.WebCall("POST", "/api/device/playlists/ack", new { revision = saved.WebAck, waiting_only = true }, lifetime.Token);
          saved.WebAck = -1; Save();
        }
        Dictionary<string,object> reply = await license.WebCall("GET", "/api/device/playlists?active_only=1&revision=" + saved.WebRevision, null, lifetime.Token);
        // The form state is checked again after the await, because it may have changed while the
        // request was running.
        if (kind == "local" || closing || loading || remoteDialog || Json.S(reply, "unchanged").Equals("True", StringComparison.OrdinalIgnoreCase)) return;
        object rows;
        if (!reply.TryGetValue("items", out rows)) return;
        // If no row matches the active id, or there is no active id, nothing is imported.
        Dictionary<string,object> active = Json.Rows(rows).FirstOrDefault(x => Json.S(x,"id") == Json.S(reply,"active"));
        if (active != null) await ImportRemote((Dictionary<string,object>)active["payload"], Json.N(Json.S(reply,"revision")));
      } catch {
      }
    } finally { webSyncBusy = false; }
  }
  async void ScheduleUpdateCheck(bool manual) {
    // Automatic checks are skipped if the last successful check was within 24 hours or the last
    // attempt was within 5 minutes. Manual checks bypass both limits, but not the state flags.
    if (testing || closing || updateBusy || loading || remoteDialog || fullMode || (!manual && ((DateTime.UtcNow.Ticks - saved.UpdateChecked) < TimeSpan.FromHours(24).Ticks || (DateTime.UtcNow - lastUpdateAttempt).TotalMinutes < 5))) return;
    updateBusy = true; lastUpdateAttempt = DateTime.UtcNow;
    try {
      Dictionary<string,object> reply = await RemoteTransport.Call("GET", "/api/releases/windows", lifetime.Token);
      // This is recorded only after a reply arrives, so failed calls are retried once the 5-minute
      // limit has passed.
      saved.UpdateChecked = DateTime.UtcNow.Ticks; Save();
      if (closing || loading || remoteDialog || fullMode) return;
      if (!RemoteTransport.Newer(Json.S(reply,"version"))) {
        if (manual) MessageBox.Show(this, "A legfrissebb MelmeVex van telepítve: " + AppVersion.Current, "Frissítés");
        return;
      }
      if (MessageBox.Show(this, "Új MelmeVex " + Json.S(reply,"version") + " érhető el. Letöltöd és elindítod a telepítőt? A listák és a licenc megmaradnak.", "Frissítés", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
      using (UpdateProgressDialog progressDialog = new UpdateProgressDialog()) {
        using (CancellationTokenSource updateCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
          // The linked source is also cancelled when lifetime ends.
          progressDialog.FormClosing += delegate { updateCancel.Cancel(); };
          progressDialog.Show(this);
          string installer = await DownloadUpdate(reply, updateCancel.Token, progressDialog.Report);
          if (closing || updateCancel.IsCancellationRequested) return;
          progressDialog.Report(3, 100, "Letöltés és ellenőrzés kész. A telepítő megnyílik, majd megvárja a lejátszó bezárását.");
          // The current process id is passed after --update-from, and then the form closes itself.
          Process.Start(new ProcessStartInfo(installer, "--update-from " + Process.GetCurrentProcess().Id) { UseShellExecute = true });
          progressDialog.Close();
          Close();
        }
      }
    } catch {
      // Any failure, including cancellation, ends here.
      if (!closing) status.Text = "A frissítés most nem érhető el; a lejátszó tovább használható.";
    } finally { updateBusy = false; }
  }
  static async Task<string> DownloadUpdate(
      Dictionary<string,object> release,
      CancellationToken cancel,
      Action<int,int,string> progress) {
    string sha = Json.S(release, "sha256");
    // The release's URL must equal the fixed UpdateDownload, and the request below uses that
    // constant. The hash must be 64 lowercase hex characters so it can match the lowercase digest
    // computed below.
    if (Json.S(release, "downloadUrl") != RemoteTransport.UpdateDownload ||
        !Regex.IsMatch(sha, "^[a-f0-9]{64}$"))
      throw new IOException("Invalid update");
    string dir = Path.Combine(Storage.DirectoryPath, "updates");
    Directory.CreateDirectory(dir);
    // A GUID name keeps each download separate from earlier files.
    string path = Path.Combine(dir, "MelmeVex-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
    try {
      if (progress != null) progress(1, -1, "Kapcsolódás a letöltéshez…");
      HttpClientHandler handler = new HttpClientHandler();
      // With redirects disabled, a 3xx response makes EnsureSuccessStatusCode throw.
      handler.AllowAutoRedirect = false;
      using (HttpClient client = new HttpClient(handler)) {
        client.Timeout = TimeSpan.FromMinutes(5);
        using (HttpResponseMessage response = await client.GetAsync(
            RemoteTransport.UpdateDownload, HttpCompletionOption.ResponseHeadersRead, cancel)) {
          response.EnsureSuccessStatusCode();
          using (Stream input = await response.Content.ReadAsStreamAsync())
          using (FileStream output = File.Create(path)) {
            byte[] buf = new byte[65536];
            long total = 0;
            long lastUi = 0;
            long max = 250L * 1024L * 1024L, expected = response.Content.Headers.ContentLength ?? -1L;
            int n;
            while ((n = await input.ReadAsync(buf, 0, buf.Length, cancel)) > 0) {
              total += n;
              // The 250 MiB limit is checked before the chunk is written.
              if (total > max) throw new IOException();
              await output.WriteAsync(buf, 0, n, cancel);
              // Progress is reported at most once every 150 ms. For example, with expected
              // 40,000,000 and total 10,000,000, pct is 25. An unknown length reports -1.
              if (Environment.TickCount - lastUi >= 150) {
                lastUi = Environment.TickCount;
                if (progress != null) {
                  int pct = expected > 0 ? (int)Math.Min(100L, total * 100L / expected) : -1;
                  progress(1, pct, "Letöltés: " + (total / 1048576.0).ToString("F1") + " MB");
                }
              }
            }
            // A body shorter or longer than the Content-Length header is rejected.
            if (expected >= 0 && total != expected) throw new IOException("Incomplete download");
          }
        }
      }
      cancel.ThrowIfCancellationRequested();
      if (progress != null) progress(2, -1, "Csomag ellenőrzése…");
      using (SHA256 hash = SHA256.Create())
      using (FileStream f = File.OpenRead(path)) {
        string actual = BitConverter.ToString(hash.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        if (actual != sha) throw new IOException("Checksum mismatch");
      }
      return path;
    } catch {
      // Partial or rejected files are removed, and the original exception is rethrown.
      if (File.Exists(path)) File.Delete(path);
      throw;
    }
  }
}
}
