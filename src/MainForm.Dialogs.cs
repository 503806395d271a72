/*
 * Handles seeking, the modal dialogs (license, audio or subtitle track choice, programme guide,
 * settings), favourite toggling, a borderless full-screen player window, and demo and smoke-test
 * hooks for the main form. Both seek paths go through the engine only when an item is playing, it
 * is not live, its duration is positive and the engine reports it can seek. Full screen moves the
 * shared video control into a new window, and ExitFull moves it back into the player host's layout
 * panel. Settings changes stay in the dialog's controls until its save button writes them to saved
 * and calls Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeVex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Seeks to an absolute time in the same units as MediaDuration and engine.Time, clamped to
        /// the range 0 to MediaDuration − 1. With a duration of 60000, a target of 65000 becomes
        /// 59999 and a target of −3000 becomes 0. pendingSeek is reset to 0 before the engine is
        /// called.
        /// </summary>
        private void SeekTime(long target)
        {
            if (engine != null && current != null && current.Kind != "live"
                && MediaDuration > 0 && engine.Seekable)
            {
                pendingSeek = 0;
                engine.Seek(Math.Max(0L, Math.Min(MediaDuration - 1L, target)), MediaDuration);
            }
        }

        /// <summary>
        /// Takes a position on the 0 to 10000 slider scale and clamps it to 0 to 9999 before
        /// dividing, so the engine never receives 1.0. For example, 5000 becomes 0.5 and 10000
        /// becomes 0.9999.
        /// </summary>
        private void SeekTo(int fraction)
        {
            if (engine != null && current != null && current.Kind != "live"
                && MediaDuration > 0 && engine.Seekable)
            {
                pendingSeek = 0;
                engine.SeekFraction(Math.Max(0, Math.Min(9999, fraction)) / 10000f);
            }
        }

        /// <summary>
        /// The license dialog is modal, and the footer is refreshed once it closes, whatever the
        /// dialog returned.
        /// </summary>
        private void LicenseWindow()
        {
            using (var dialog = new LicenseDialog(license, Background, Card, Accent))
            {
                dialog.ShowDialog(this);
            }
            UpdateLicenseFooter();
        }


        /// <summary>
        /// Toggles the key of the item in the detail view, falling back to the playing item. The
        /// item is saved and the category list is rebuilt before the status text is chosen by
        /// checking membership after the toggle.
        /// </summary>
        private void Favorite()
        {
            var item = detail ?? current;
            if (item == null) { return; }
            if (saved.Favorites.Contains(item.Key)) { saved.Favorites.Remove(item.Key); }
            else { saved.Favorites.Add(item.Key); }
            Save();
            BuildCategories("");
            status.Text = saved.Favorites.Contains(item.Key) ? "Kedvenc hozzáadva" : "Kedvenc eltávolítva";
        }

        /// <summary>
        /// Lists the engine's subtitle tracks when subtitles is true and its audio tracks
        /// otherwise, and returns after a message box if there are none. The select button sets
        /// DialogResult to OK, which closes the modal form. A track is applied only when the result
        /// is OK and the selected entry is an Engine.Track, so confirming with nothing selected
        /// does nothing.
        /// </summary>
        private void Tracks(bool subtitles)
        {
            if (engine == null) { return; }
            var tracks = engine.Tracks(subtitles);
            if (tracks.Count == 0) { MessageBox.Show(this, "Nincs választható sáv."); return; }
            using (var dialog = new Form { Text = subtitles ? "Felirat" : "Hang", Size = new Size(430, 350), StartPosition = FormStartPosition.CenterParent })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                foreach (var t in tracks) { list.Items.Add(t); }
                dialog.Controls.Add(list);
                var select = Button("Kiválasztás", () => { dialog.DialogResult = DialogResult.OK; });
                select.Dock = DockStyle.Bottom;
                dialog.Controls.Add(select);
                if (dialog.ShowDialog(this) == DialogResult.OK && list.SelectedItem is Engine.Track track)
                {
                    engine.SelectTrack(subtitles, track.Id);
                }
            }
        }

        /// <summary>
        /// A non-live item shows its group and plot in a message box instead of the guide. With an
        /// empty schedule, a live item is passed to ShowEpg and a message box is shown. Otherwise
        /// every Programme is listed, and double-clicking one shows its description.
        /// </summary>
        private void EpgDialog()
        {
            var item = detail ?? current;
            if (item != null && item.Kind != "live")
            {
                MessageBox.Show(this, item.Group + "\n\n" + item.Plot, item.Name);
                return;
            }
            if (schedule.Count == 0)
            {
                if (item != null && item.Kind == "live") { ShowEpg(item); }
                MessageBox.Show(this, "Műsoradatok frissítése…");
                return;
            }
            using (var dialog = new Form { Text = "Műsorújság", Size = new Size(800, 560), StartPosition = FormStartPosition.CenterParent, BackColor = Background })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                StyleList(list);
                foreach (var programme in schedule) { list.Items.Add(programme); }
                list.DoubleClick += (s, e) =>
                {
                    var p = list.SelectedItem as Programme;
                    if (p != null) { MessageBox.Show(dialog, p.Description, p.Title); }
                };
                dialog.Controls.Add(list);
                dialog.ShowDialog(this); 
            }
        }

        /// <summary>
        /// A second call leaves full screen instead. The new window is borderless and covers the
        /// screen that holds the main form. Its bottom panel holds a transport row, with a
        /// 160-pixel time column and a seek slider, above a row of buttons.
        /// </summary>
        private void ToggleFull()
        {
            if (fullMode) { ExitFull(); return; }
            fullMode = true;
            fullWindow = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                Bounds = Screen.FromControl(this).Bounds,
                BackColor = Color.Black,
                KeyPreview = true
            };
            fullControls = new Panel { Dock = DockStyle.Bottom, Height = 130, BackColor = Card };
            var transport = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, ColumnCount = 2,
                Padding = new Padding(16, 0, 16, 0)
            };
            transport.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            transport.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fullTime = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.White,
                Text = time.Text, TextAlign = ContentAlignment.MiddleLeft
            };
            // This slider uses the 0 to 10000 fraction scale that SeekTo expects, like the main
            // slider, whose value it starts from.
            fullSeek = new SoftTrackBar(() => Accent)
            {
                Dock = DockStyle.Fill, Maximum = 10000, TickStyle = TickStyle.None,
                Value = seek.Value, Enabled = seek.Enabled
            };
            // dragging stays true while the mouse is down on the slider. The seek runs on release,
            // and also after any key changes the value.
            fullSeek.MouseDown += (s, e) => { dragging = true; };
            fullSeek.MouseUp += (s, e) => { dragging = false; SeekTo(fullSeek.Value); };
            fullSeek.KeyUp += (s, e) => { SeekTo(fullSeek.Value); };
            transport.Controls.Add(fullTime, 0, 0);
            transport.Controls.Add(fullSeek, 1, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 0) };
            buttons.Controls.Add(Button("‹ Vissza", () => ExitFull()));
            // Flips the shared paused flag and passes the new state to the engine.
            buttons.Controls.Add(Button("Szünet / folytatás", () => { paused = !paused; engine.Pause(paused); }));
            buttons.Controls.Add(Button("EPG / infó", () => EpgDialog()));
            // Steps 10000 back or forward from engine.Time only for non-live items. SeekTime then
            // clamps the target into the media's range.
            buttons.Controls.Add(Button("−10 mp", () => { if (current != null && current.Kind != "live") { SeekTime(engine.Time - 10000); } }));
            buttons.Controls.Add(Button("+10 mp", () => { if (current != null && current.Kind != "live") { SeekTime(engine.Time + 10000); } }));
            // Neighbour is called with −1 or 1 to find the adjacent item. If one is found, it is
            // shown and then played with parentSeries.
            buttons.Controls.Add(Button("⏮ Epizód", async () =>
            {
                var previous = await Neighbour(kind, current, -1);
                if (previous != null) { ShowDetail(previous); await Play(previous, parentSeries, false); }
            }));
            buttons.Controls.Add(Button("Epizód ⏭", async () =>
            {
                var next = await Neighbour(kind, current, 1);
                if (next != null) { ShowDetail(next); await Play(next, parentSeries, false); }
            }));
            buttons.Controls.Add(Button("Hang", () => Tracks(false)));
            buttons.Controls.Add(Button("Felirat", () => Tracks(true)));
            fullControls.Controls.Add(buttons);
            fullControls.Controls.Add(transport);
            video.Parent = fullWindow;
            video.Dock = DockStyle.Fill;
            fullWindow.Controls.Add(fullControls);
            fullWindow.FormClosing += FullClosing;
            // The key checks are independent ifs, so one key can match more than one. Escape, F
            // and Enter all leave full screen. Frame stepping and the arrow-key seeks run only
            // when kind is not live. Page Up and Page Down show the neighbour for any kind but
            // play it only for non-live kinds. SuppressKeyPress is set for every key.
            fullWindow.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { ExitFull(); }
                if (e.KeyCode == Keys.Space) { paused = !paused; engine.Pause(paused); }
                if (e.KeyCode == Keys.F || e.KeyCode == Keys.Enter) { ExitFull(); }
                if (e.KeyCode == Keys.M) { bool muted = engine.Muted(); engine.Mute(!muted); }
                if (kind != "live" && e.KeyCode == Keys.Oemcomma) { engine.Frame(-1); }
                if (kind != "live" && e.KeyCode == Keys.OemPeriod) { engine.Frame(1); }
                if (kind != "live" && e.KeyCode == Keys.Left) { SeekTime(engine.Time - 10000); }
                if (kind != "live" && e.KeyCode == Keys.Right) { SeekTime(engine.Time + 10000); }
                if (e.KeyCode == Keys.PageDown)
                {
                    var next = await Neighbour(kind, current, 1);
                    if (next != null) { ShowDetail(next); if (kind != "live") { await Play(next, parentSeries, false); } }
                }
                if (e.KeyCode == Keys.PageUp)
                {
                    var previous = await Neighbour(kind, current, -1);
                    if (previous != null) { ShowDetail(previous); if (kind != "live") { await Play(previous, parentSeries, false); } }
                }
                e.SuppressKeyPress = true;
            };
            // Page Up / Page Down change the live channel and F11 leaves, as on the main window.
            fullWindow.KeyDown += OnFormKeyDown;
            // In testing mode the window is still shown, but it is fully transparent and kept off
            // the taskbar.
            if (testing)
            {
                fullWindow.ShowInTaskbar = false;
                fullWindow.Opacity = 0;
            }
            // The window is shown modelessly with the main form as its owner and then focused
            // before the playback chrome starts.
            fullWindow.Show(this);
            fullWindow.Focus();
            StartPlaybackChrome();
        }

        /// <summary>
        /// Turns a user close of the full-screen window into ExitFull, unless the main form is
        /// itself closing. ExitFull removes this handler before calling Close, so its own close is
        /// not cancelled.
        /// </summary>
        private void FullClosing(object sender, FormClosingEventArgs e)
        {
            if (fullMode && !closing)
            {
                e.Cancel = true;
                ExitFull();
            }
        }

        /// <summary>
        /// Returns at once when not in full screen. The first control of playerHost is cast to a
        /// TableLayoutPanel, and the video goes back into its cell 0,0. The full-screen references
        /// are cleared to null and dragging is reset. Focus goes to the channel list for live
        /// content and to the tiles otherwise.
        /// </summary>
        private void ExitFull()
        {
            if (!fullMode) { return; }
            StopPlaybackChrome();
            fullMode = false;
            var panel = (TableLayoutPanel)playerHost.Controls[0];
            video.Parent = panel;
            panel.Controls.Add(video, 0, 0);
            video.Dock = DockStyle.Fill;
            fullWindow.FormClosing -= FullClosing;
            fullWindow.Close();
            fullWindow.Dispose();
            fullWindow = null;
            fullSeek = null;
            fullTime = null;
            dragging = false;
            Activate();
            if (kind == "live") { channels.Focus(); } else { tiles.Focus(); }
        }

        /// <summary>
        /// The theme index is clamped to 0 to 7 and the zoom index to 0 to 8. The speed box always
        /// opens at index 2, the 1× entry. An unknown saved language makes IndexOf return −1, which
        /// Math.Max turns into 0.
        /// </summary>
        private void SettingsDialog()
        {
            using (var dialog = new Form { Text = "Beállítások", Size = new Size(480, 610), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = Color.White })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), WrapContents = false };
                dialog.Controls.Add(panel);
                panel.Controls.Add(new Label { Text = "Pasztellszínű téma", AutoSize = true });
                var theme = new ComboBox { Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
                theme.Items.AddRange(Themes);
                theme.SelectedIndex = Math.Max(0, Math.Min(7, saved.Theme));
                panel.Controls.Add(theme);
                panel.Controls.Add(new Label { Text = "Fix képnagyítás minden videóra", AutoSize = true });
                var zoom = new ComboBox { Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
                // Index 0 is the off entry, and index i is labelled i × 0.25 in the "0.##" format
                // plus "%". For example, 1 gives 0.25%, 4 gives 1% and 6 gives 1.5%, with the
                // decimal separator of the current culture.
                for (int i = 0; i <= 8; i++) { zoom.Items.Add(i == 0 ? "Kikapcsolva" : (i * 0.25).ToString("0.##") + "%"); }
                zoom.SelectedIndex = Math.Max(0, Math.Min(8, saved.Zoom));
                panel.Controls.Add(zoom);
                var diagnostic = new CheckBox { Text = "CPU / RAM rendszerfigyelő", Width = 350, Checked = monitorEnabled };
                panel.Controls.Add(diagnostic);
                panel.Controls.Add(new Label { Text = "Sebesség (film / epizód)", AutoSize = true });
                var speed = new ComboBox { Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
                speed.Items.AddRange(new object[] { "0,5×", "0,75×", "1×", "1,25×", "1,5×", "2×" });
                speed.SelectedIndex = 2;
                panel.Controls.Add(speed);
                var language = new ComboBox { Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
                language.Items.AddRange(UiLanguage.Names);
                language.SelectedIndex = Math.Max(0, System.Array.IndexOf(UiLanguage.Codes, saved.Language));
                panel.Controls.Add(new Label { Text = "Nyelv / Language", AutoSize = true });
                panel.Controls.Add(language);
                var reconnect = new CheckBox { Text = "Automatikus újracsatlakozás", Width = 350, Checked = saved.AutoReconnect };
                panel.Controls.Add(reconnect);
                // These buttons close the settings dialog without saving anything before running
                // their action.
                panel.Controls.Add(Button("Inaktivitási időzítő", () => { dialog.Close(); IdleSettings(); }));
                panel.Controls.Add(Button("Frissítés ellenőrzése", () => { dialog.Close(); ScheduleUpdateCheck(true); }));
                // The language is loaded before it is applied to the form, and the theme is stored
                // before ApplyPalette and Recolor read it. lastCrop is reset to −1 along with the
                // zoom. The speed is applied only to a playing non-live item, using an array that
                // follows the combo box's order, and it is not stored in saved.
                panel.Controls.Add(Button("Mentés", () =>
                {
                    saved.Language = UiLanguage.Codes[language.SelectedIndex];
                    saved.AutoReconnect = reconnect.Checked;
                    UiLanguage.Load(saved.Language);
                    UiLanguage.Apply(this);
                    saved.Theme = theme.SelectedIndex;
                    ApplyPalette();
                    Recolor(this);
                    saved.Zoom = zoom.SelectedIndex;
                    lastCrop = -1;
                    monitorEnabled = diagnostic.Checked;
                    saved.Monitor = monitorEnabled;
                    if (engine != null && current != null && current.Kind != "live")
                    {
                        engine.Rate(new[] { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f }[speed.SelectedIndex]);
                    }
                    monitor.Visible = monitorEnabled;
                    categories.Invalidate();
                    channels.Invalidate();
                    status.ForeColor = Accent;
                    Save();
                    dialog.Close();
                }));
                dialog.ShowDialog(this);
            }
        }

        public async Task PlaybackSmoke(string path)
        {
            await engine.Play(new Item { Id = path, Name = "Smoke", Url = "file:///" + path.Replace("\\", "/").Replace(" ", "%20") }.Url);
            await Task.Delay(1300);
            long duration = engine.Length;
            if (duration <= 0) { throw new InvalidOperationException("VLC did not parse the file."); }
            for (int i = 0; i < 5; i++) { engine.SeekFraction((i + 1) / 6f); await Task.Delay(900); }
            engine.Stop();
            Application.Exit();
        }


        /// <summary>
        /// Replaces the movie list with two fixed items and switches to the movie kind. It then
        /// rebuilds the categories and filters. visible[0] requires the filter to leave at least
        /// one item.
        /// </summary>
        public void LoadCatalogueDemo()
        {
            library["movie"] = new List<Item> {
                new Item { Id = "m1", Name = "A hegyek csendje", Kind = "movie", Group = "Kaland", Plot = "Egy utazás története. A borító kiválasztásakor a film adatai jelennek meg; a lejátszás külön gombbal indul." },
                new Item { Id = "m2", Name = "Holnap kezdődik", Kind = "movie", Group = "Dráma" } };
            kind = "movie"; BuildCategories(""); Filter(); ShowDetail(visible[0]);
        }

        /// <summary>
        /// Replaces only the live list; kind is left unchanged.
        /// </summary>
        public void LoadDemo(List<Item> items) { library["live"] = items; BuildCategories(""); Filter(); }
        /// <summary>
        /// Renders the form at its current size into a PNG file, and the bitmap is disposed
        /// afterwards.
        /// </summary>
        public void Snapshot(string path) { using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size)); bitmap.Save(path, ImageFormat.Png); } }
    }
}
