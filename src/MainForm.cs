/*
 * Handles the main window's inactivity shutdown, the design-demo and screenshot test helpers,
 * opening local media, auto-hiding of the full-screen controls and the licence footer. A message
 * filter stamps `lastInput` with the elapsed milliseconds of a stopwatch. A one-second timer asks
 * `IdleClock` how much time remains. In the last five minutes it opens a countdown prompt, and at
 * zero it closes the form. A power suspend also closes the form. The smoke helpers play media or
 * show the browser dialog, save a PNG of the result into the application's base directory, then
 * close the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelmeVex {
    public sealed partial class MainForm : Form {
        private Panel localTools;
        /// <summary>
        /// `lastInput` is a reading of `idleClock` in milliseconds, not a wall-clock time, so
        /// changes to the system clock do not shorten or extend the idle span.
        /// </summary>
        private IdleFilter idleFilter; private readonly Stopwatch idleClock = Stopwatch.StartNew(); private long lastInput;
        private readonly System.Windows.Forms.Timer idleTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private Form idlePrompt; private Label idleCountdown;
        private System.Windows.Forms.Timer chromeTimer; private bool remoteDialog, webSyncBusy, updateBusy;
        private DateTime lastWebSync = DateTime.MinValue, lastUpdateAttempt = DateTime.MinValue;
        private readonly WindowsLicense license = new WindowsLicense();
        private readonly Label licenseFooter; private DateTime lastLicenseRefresh; private bool licenseRefreshing;
        private readonly bool testing;
        private readonly Saved saved;
        private Provider provider;
        private Engine engine;
        private readonly CancellationTokenSource lifetime;
        private CancellationTokenSource epgCancel;
        private readonly Dictionary<string, List<Item>> library;
        private List<Item> visible;
        private Item current, detail, parentSeries;
        private readonly ListBox categories, channels, epg;
        private readonly FlowLayoutPanel tiles;
        private readonly Panel video, playerHost, catalogue;
        private readonly Label status, now, heading, details, time;
        private readonly PictureBox poster;
        private readonly TextBox synopsis;
        private int posterGeneration;
        private readonly HashSet<string> metadataLoaded;
        private readonly List<Button> episodeButtons;
        private Button infoButton;
        private readonly TextBox search;
        private readonly ComboBox order;
        private readonly TrackBar seek, volume;
        private readonly Button watch, pause, full, nextPage, previousPage;
        private readonly System.Windows.Forms.Timer timer;
        private readonly SemaphoreSlim artworkLimit;
        private readonly HttpClient artworkHttp;
        private readonly Dictionary<string, Programme> rowProgrammes;
        private DateTime lastEpgPaint;
        private readonly Dictionary<string, string> rowEpg;
        private readonly Queue<Item> epgRows;
        private bool epgRowsBusy;
        private DateTime lastCleanup;
        private string kind, group;
        private int generation, page, playToken;
        private bool loading, paused, dragging, closing, fullMode, monitorEnabled;
        private List<Item> episodeQueue;
        private long lastTime, pendingSeek;
        private DateTime lastProgress, lastSave, retryAt, started, stable;
        private int retries, totalRetries, lastCrop;
        private Form fullWindow;
        private Panel fullControls;
        private TrackBar fullSeek;
        private Label fullTime;
        private List<Programme> schedule;
        private readonly Label monitor;
        private DateTime lastCpuSample;
        private TimeSpan lastCpu;
        private double cpu;
        private Color Background;
        private Color Card;
        private readonly Dictionary<string, SoftButton> navigationButtons;
        private NextEpisodeWindow nextEpisodeDialog;
        private int endedEpisodeToken;
        private void InitializeIdle() {
            // Input is ignored while the prompt is open, so stray mouse movement cannot cancel a
            // running countdown; only the prompt's buttons do so, through `ResetIdle`.
            idleFilter = new IdleFilter(this, () => { if (idlePrompt == null) lastInput = idleClock.ElapsedMilliseconds; });
            Application.AddMessageFilter(idleFilter);
            idleTimer.Tick += (s, e) => IdleTick();
            // The idle span starts counting when the window first appears, so startup time is not
            // included. In testing mode the timer never starts.
            Shown += (s, e) => { lastInput = idleClock.ElapsedMilliseconds; if (!testing) idleTimer.Start(); };
            // `SystemEvents` is static and holds its handlers, so the `FormClosed` handler below
            // must unsubscribe, along with removing the message filter and disposing the timer.
            Microsoft.Win32.SystemEvents.PowerModeChanged += IdlePower;
            FormClosed += (s, e) => { idleTimer.Dispose(); Application.RemoveMessageFilter(idleFilter); Microsoft.Win32.SystemEvents.PowerModeChanged -= IdlePower; };
        }
        private void IdlePower(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) {
            // `PowerModeChanged` can arrive off the UI thread, so `Close` is marshalled with
            // `BeginInvoke`, which needs a live handle; the closing check avoids a second close.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend && !IsDisposed && IsHandleCreated)
                BeginInvoke((Action)delegate { if (!closing) Close(); });
        }
        /// <summary>
        /// Closing the prompt fires its `FormClosed` handler, which clears `idlePrompt` and
        /// `idleCountdown`, so the next tick may build a fresh prompt.
        /// </summary>
        private void ResetIdle() { lastInput = idleClock.ElapsedMilliseconds; if (idlePrompt != null) idlePrompt.Close(); }
        private void IdleSettings() {
            using (Form dialog = new Form { Text = "Inaktivitási időzítő", Size = new Size(470, 240), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = Color.White }) {
                ComboBox box = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 13) };
                box.Items.Add("Végtelen – kikapcsolva");
                for (int h = 1; h <= 14; h++) box.Items.Add(h + " óra");
                // The combo index is the hour count itself: index 0 is the off entry and indices 1
                // to 14 are hours. The save button stores `SelectedIndex` directly back into
                // `IdleHours`.
                box.SelectedIndex = IdleClock.Hours(saved.IdleHours);
                Label text = new Label { Dock = DockStyle.Top, Height = 65, Text = "Alapérték: 4 óra. Az utolsó 5 percben visszaszámlálás jelenik meg." };
                Button ok = Button("Mentés", delegate { saved.IdleHours = box.SelectedIndex; Save(); ResetIdle(); dialog.Close(); }); ok.Dock = DockStyle.Bottom;
                dialog.Controls.Add(text); dialog.Controls.Add(box); dialog.Controls.Add(ok);
                // In full-screen mode the full-screen window is the owner, so the dialog appears
                // above it rather than behind it.
                dialog.ShowDialog(fullMode ? (IWin32Window)fullWindow : this);
            }
        }
        private void IdleTick() {
            if (closing) return;
            // `remaining` is in milliseconds; 300000 is five minutes, so a value of 299000 opens
            // the prompt on this tick.
            long remaining = IdleClock.Remaining(lastInput, idleClock.ElapsedMilliseconds, saved.IdleHours);
            // The timer is stopped before closing, so no further tick can run while the form shuts
            // down.
            if (remaining == 0) { idleTimer.Stop(); if (idlePrompt != null) idlePrompt.Close(); Close(); return; }
            // The null check builds the prompt only once; later ticks only rewrite the countdown
            // label at the end of this method.
            if (remaining <= 300000 && idlePrompt == null) {
                idlePrompt = new Form { Text = "Még nézed?", ControlBox = false, Size = new Size(700, 270), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = Color.White };
                idleCountdown = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 22) };
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(12) };
                actions.Controls.Add(Button("Tovább nézem", delegate { ResetIdle(); }));
                actions.Controls.Add(Button("Időzítő beállítása", delegate { ResetIdle(); IdleSettings(); }));
                actions.Controls.Add(Button("Leállítás most", delegate { idleTimer.Stop(); idlePrompt.Close(); Close(); }));
                idlePrompt.Controls.Add(idleCountdown); idlePrompt.Controls.Add(actions);
                idlePrompt.FormClosed += (s, e) => { idlePrompt = null; idleCountdown = null; };
                if (testing) { idlePrompt.Opacity = 0; idlePrompt.ShowInTaskbar = false; }
                // The prompt is shown modeless so this timer keeps ticking and updating it.
                // Focusing the first button makes "keep watching" the default key target.
                idlePrompt.Show(fullMode ? (IWin32Window)fullWindow : this); actions.Controls[0].Focus();
            }
            if (idleCountdown != null) idleCountdown.Text = "A lejátszás leáll: " + IdleClock.Display(remaining) + "\nA számítógép bekapcsolva marad.";
        }
        /// <summary>
        /// Fills the library with fixed sample channels and, when asked, sample films, and sets the
        /// selections and artwork for an illustrative screen. Nothing is loaded from a provider.
        /// </summary>
        public void LoadDesignDemo(bool films) {
            lastCleanup = DateTime.Now;
            licenseFooter.Text = "Aktiválási kód: VIBE-DEMO-2026 · Szemléltető lista";
            string[] names = new[] { "Duna", "M1 HD", "M2 Petőfi", "M4 Sport HD", "Spektrum HD", "National Geographic", "Film+", "Mozi+", "RTL HD", "TV2 HD", "Eurosport 1", "Viasat Nature" };
            // Groups follow the index: 0–3 go to the first group, 4–5 to the second, 6–9 to the
            // third and 10–11 to the last. For example, index 5 ("National Geographic") lands in
            // the second group.
            LoadDemo(names.Select((name, index) => new Item { Id = "demo" + index, Name = name, Kind = "live", Group = index < 4 ? "Magyar csatornák" : index < 6 ? "Ismeretterjesztő" : index < 10 ? "Film és szórakozás" : "Sport és természet" }).ToList());
            foreach (Item item in library["live"]) rowEpg[item.Key] = "Most műsoron  ·  Következő műsor 20:00";
            if (films) {
                string[] titles = { "A hegyek csendje", "Holnap kezdődik", "Távoli partok", "Éjszakai utazás", "A fény nyomában", "Csendes vizek", "Utolsó nyár", "Új horizont" };
                library["movie"] = titles.Select((name, index) => new Item { Id = "film" + index, Name = name, Kind = "movie", Group = index % 2 == 0 ? "Kaland" : "Dráma", Plot = "Egy rendkívüli utazás története. Emlékek, találkozások és újrakezdés a látóhatáron túl." }).ToList();
                kind = "movie"; group = "Összes"; BuildCategories(""); Filter(); ShowDetail(visible[0]);
                int tile = 0;
                // `tile++` is evaluated first, so `(tile - 1)` names the same index. The first
                // picture box gets artwork 0 with `titles[0]`, and a ninth box would wrap back to
                // the first title.
                foreach (Control card in tiles.Controls) foreach (Control child in card.Controls) if (child is PictureBox pb) pb.Image = Design.Artwork(158, 220, tile++, titles[(tile - 1) % titles.Length]);
            } else {
                // Index 3 is the fourth channel, "M4 Sport HD", which matches the hard-coded
                // now-playing text and schedule lines.
                channels.SelectedIndex = 3; now.Text = "M4 Sport HD"; details.Text = "ÉLŐ ADÁS  ·  Magyar csatornák  ·  HD"; epg.Items.Clear(); epg.Items.AddRange(new object[] { "19:30   Sporthíradó", "20:00   Az este mérkőzése", "22:15   Összefoglaló" });
            }
            poster.Visible = true; poster.Image = Design.Artwork(900, 480, films ? 1 : 0, films ? "A HEGYEK CSENDJE" : "ÉLŐ ELŐNÉZET");
            status.Text = (films ? "8 film" : "12 csatorna") + "  ·  Összes"; channels.Invalidate();
        }
        /// <summary>
        /// Starts playback of the given path as a movie item, waits two seconds for frames to
        /// appear, saves a snapshot of the whole form, then closes the form.
        /// </summary>
        public async Task LocalMediaSmoke(string path) {
            await Play(new Item { Id = "smoke", Name = Path.GetFileName(path), Url = path, Kind = "movie" }, null, false);
            await Task.Delay(2000);
            using (Bitmap bitmap = new Bitmap(Width, Height)) {
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local-playback-smoke.png"));
            }
            Close();
        }
        private async Task OpenLocalMedia(bool network = false)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Videó és hang|*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.ts;*.m2ts;*.mts;*.mp3;*.m4a;*.flac;*.ogg;*.wav", RestoreDirectory = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string item = dialog.FileName;
                // If a directory name comes back, it goes to the media browser instead of being
                // played; both outcomes of that dialog return without playing anything here.
                if (Directory.Exists(item))
                {
                    using (MediaBrowserDialog browser = new MediaBrowserDialog(item, Background, Card, Accent, network))
                        if (browser.ShowDialog(this) != DialogResult.OK) return;
                    return;
                }
                await Play(LocalMedia.Item(item), null, false);
            }
        }
        /// <summary>
        /// Any previous chrome timer is stopped first, so only one timer polls. This method reads
        /// `fullWindow` and subscribes to its close event, so it must be called only after the
        /// full-screen window exists.
        /// </summary>
        private void StartPlaybackChrome() {
            StopPlaybackChrome();
            Stopwatch clock = Stopwatch.StartNew(); Point sampled = Cursor.Position;
            PlaybackChrome chrome = new PlaybackChrome(sampled, 0L);
            chromeTimer = new System.Windows.Forms.Timer { Interval = 100 };
            chromeTimer.Tick += delegate {
                if (fullMode && fullWindow != null && fullControls != null) {
                    bool nav = current != null && current.Kind != "live";
                    // The cursor sample is refreshed only while the full-screen window is active
                    // and contains the pointer, so movement on another window or monitor does not
                    // reveal the controls.
                    if (Form.ActiveForm == fullWindow && fullWindow.Bounds.Contains(Cursor.Position)) sampled = Cursor.Position;
                    // For live items there is nothing to seek, so the controls stay visible.
                    // Otherwise `PlaybackChrome.Update` decides, from the sampled cursor, elapsed
                    // time and whether the seek bar is being dragged.
                    bool show = !nav || chrome.Update(sampled, clock.ElapsedMilliseconds, dragging);
                    if (fullControls.Visible != show) { fullControls.Visible = show; if (show) fullControls.BringToFront(); }
                }
            };
            fullWindow.FormClosed += delegate { StopPlaybackChrome(); };
            chromeTimer.Start();
        }
        private void StopPlaybackChrome() {
            // Clearing the field makes repeated calls harmless, including the one from
            // `StartPlaybackChrome` and the one from the full-screen window's close event.
            if (chromeTimer != null) { chromeTimer.Stop(); chromeTimer.Dispose(); chromeTimer = null; }
        }
        private void UpdateLicenseFooter() {
            // An empty code is shown as a dash.
            licenseFooter.Text = "Aktiválási kód: " + (license.Code.Length == 0 ? "—" : license.Code) + " · " + license.Description;
        }
        /// <summary>
        /// Opens the media browser invisibly and off the taskbar. The timer starts only once the
        /// dialog is shown, so the 1.2-second capture happens after layout. The capture saves a PNG
        /// and closes the dialog, which ends `ShowDialog`, and then the main form closes too.
        /// </summary>
        public void LocalBrowserSmoke(string path)
        {
            using (MediaBrowserDialog dialog = new MediaBrowserDialog(path, Background, Card, Accent, false))
            {
                dialog.Opacity = 0;
                dialog.ShowInTaskbar = false;
                System.Windows.Forms.Timer capture = new System.Windows.Forms.Timer { Interval = 1200 };
                capture.Tick += (sender, e) => { capture.Stop(); using (Bitmap bitmap = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, dialog.Size)); bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local-browser-smoke.png")); } dialog.Close(); };
                dialog.Shown += delegate { capture.Start(); };
                dialog.ShowDialog(this);
                capture.Dispose();
            }
            Close();
        }
        /// <summary>
        /// The theme is clamped to 0–7 before indexing `Accents`, so a stored 9 uses entry 7 and -1
        /// uses entry 0.
        /// </summary>
        private Color Accent { get { return Accents[Math.Max(0, Math.Min(7, saved.Theme))]; } }
    }
}
