using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeVex
{
    /// <summary>
    /// Job tests: each job runs through the main window as Program builds it for its test modes,
    /// by its own buttons, against the stand-ins in stubs/. Run as
    /// MelmeVex.exe --job-tests PROVIDER-ADDRESS USER PASSWORD MEDIA-FOLDER RELEASE-FOLDER, with the
    /// service settings of MelmeVex.exe.config pointed at stubs/service.py; every case writes a
    /// PASS or FAIL line to job-tests.txt beside the exe. MELMEVEX_JOBS, a pattern, picks cases by name.
    /// </summary>
    public sealed partial class MainForm
    {
        static readonly List<string> jobResults = new List<string>();
        static readonly List<Timer> answers = new List<Timer>();
        static string answerError;
        static string jobBase, jobUser, jobPassword, jobMedia, jobRelease;

        internal static int JobTests(string[] args)
        {
            int at = Array.IndexOf(args, "--job-tests");
            jobBase = args[at + 1]; jobUser = args[at + 2]; jobPassword = args[at + 3]; jobMedia = args[at + 4]; jobRelease = args[at + 5];
            var form = new MainForm(new Saved { Language = "hu" }, true);
            form.Shown += async (s, e) =>
            {
                foreach (var job in form.Jobs()) if (System.Text.RegularExpressions.Regex.IsMatch(job.Key, Environment.GetEnvironmentVariable("MELMEVEX_JOBS") ?? "")) await form.Case(job.Key, job.Value);
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "job-tests.txt"), jobResults);
                form.Close();
            };
            Application.Run(form);
            return 0;
        }

        async Task Case(string name, Func<Task> body)
        {
            string result;
            answerError = null;
            try { await body(); result = answerError == null ? "PASS " + name : "FAIL " + name + ": " + answerError; }
            catch (Exception error) { result = "FAIL " + name + ": " + error.Message.Replace("\n", " ") + (answerError == null ? "" : "; " + answerError) + " [playing " + (current == null ? "nothing" : current.Name) + ", state " + engine.State + "]"; }
            jobResults.Add(result);
            // For a look at each job: MELMEVEX_SHOTS names a folder for a screenshot per case.
            string shots = Environment.GetEnvironmentVariable("MELMEVEX_SHOTS");
            if (!string.IsNullOrEmpty(shots))
            {
                await Task.Delay(500);
                Refresh();
                using (var screen = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height))
                {
                    using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(Point.Empty, Point.Empty, screen.Size);
                    screen.Save(Path.Combine(shots, jobResults.Count + ".png"));
                }
            }
            // A window a case waited for and never got is not answered in a later case.
            foreach (var timer in answers.ToList()) timer.Dispose();
            answers.Clear();
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(x => x != this).ToList()) dialog.Close();
            await Until(() => !loading, "idle after " + name);
            search.Text = "";
        }

        static void Expect(bool value, string what) { if (!value) throw new Exception(what); }

        static async Task Until(Func<bool> condition, string what, int milliseconds = 30000)
        {
            for (int waited = 0; !condition(); waited += 100)
            {
                if (waited >= milliseconds) throw new TimeoutException("timed out: " + what);
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Answers the next window that opens (a dialog, message box or file dialog) with fill.
        /// </summary>
        static void Answer(Func<Form, Task> fill, string type = null)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            var timer = new Timer { Interval = 150 };
            answers.Add(timer);
            timer.Tick += async (s, e) =>
            {
                var opened = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x) && x.Visible && (type == null || x.GetType().Name == type));
                if (opened == null) return;
                answers.Remove(timer);
                timer.Dispose();
                try { await fill(opened); }
                catch (Exception error) { answerError = "answering " + opened.Text + ": " + error.Message; }
            };
            timer.Start();
        }

        static void Answer(Action<Form> fill, string type = null) { Answer(form => { fill(form); return Task.FromResult(0); }, type); }

        /// <summary>
        /// Until the case ends, answers every resume question with the given button.
        /// </summary>
        static void KeepAnswering(string button)
        {
            var timer = new Timer { Interval = 150 };
            answers.Add(timer);
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.GetType().Name == "MessageBoxForm" && MessageText(x).StartsWith("Folytatod innen")).ToList()) Click(box, button);
            };
            timer.Start();
        }

        static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        static void Click(Control root, string text) { All(root).OfType<Button>().First(x => x.Text == text && x.Visible).PerformClick(); }

        /// <summary>
        /// Fills the text boxes of a dialog in order and presses its button.
        /// </summary>
        static Action<Form> Fill(string button, params string[] values)
        {
            return dialog =>
            {
                var boxes = All(dialog).OfType<TextBox>().ToList();
                for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
                Click(dialog, button);
            };
        }

        /// <summary>
        /// Picks a file in the open-file dialog by typing its full path.
        /// </summary>
        static Action<Form> Pick(string path)
        {
            return dialog =>
            {
                dialog.Controls.OfType<ComboBox>().First(x => x.GetType() == typeof(ComboBox) && x.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Click(dialog, "Open");
            };
        }

        static void Press(Control control) { typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty }); }

        [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern float libvlc_media_player_get_rate(IntPtr player);
        [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_get_track(IntPtr player);
        [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_video_get_spu(IntPtr player);
        [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern uint libvlc_media_player_has_vout(IntPtr player);
        IntPtr Player { get { return (IntPtr)typeof(Engine).GetField("player", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(engine); } }

        /// <summary>
        /// Delivers input as the control's own handler receives it.
        /// </summary>
        static void Raise(Control control, string handler, EventArgs e) { typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e }); }
        static void Key(Control control, Keys key) { Raise(control, "OnKeyDown", new KeyEventArgs(key)); }

        /// <summary>
        /// Opens a folder in the media browser, then plays the file of that name.
        /// </summary>
        static Func<Form, Task> Browse(string folder, string file, Action<Form> check = null)
        {
            return async browser =>
            {
                if (check != null) check(browser);
                var lists = All(browser).OfType<ListBox>().ToList();
                All(browser).OfType<TextBox>().First().Text = folder;
                Click(browser, "Megnyitás");
                await Until(() => lists[1].Items.Cast<MediaNode>().Any(x => x.Name == file), "folder listing");
                lists[1].SelectedItem = lists[1].Items.Cast<MediaNode>().First(x => x.Name == file);
                Click(browser, "▶ Lejátszás");
            };
        }

        static string MessageText(Form box) { return box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(box) as string ?? box.Text; }

        /// <summary>
        /// Opens "QR-kód", checks that the dialog shows the code and the link, and sends the form
        /// fields from the phone's side through the upload page; null fields close the dialog.
        /// </summary>
        async Task<string> UploadByQr(Dictionary<string, string> fields)
        {
            string link = null, before = status.Text;
            Answer(async (Form dialog) =>
            {
                var text = All(dialog).OfType<TextBox>().First();
                await Until(() => text.Text.StartsWith(RemoteTransport.Root + "/pair/") && All(dialog).OfType<PictureBox>().First().Image != null, "QR code and link");
                link = text.Text;
                if (fields == null) { dialog.Close(); return; }
                using (var http = new HttpClient()) (await http.PostAsync(link, new FormUrlEncodedContent(fields))).EnsureSuccessStatusCode();
            });
            Click(this, "QR-kód");
            await Until(() => link != null && !loading && !remoteDialog && (fields == null || status.Text != before), "upload");
            return link;
        }

        /// <summary>
        /// Clicks a tile and waits until the detail pane holds its item.
        /// </summary>
        async Task<Item> Choose(int index)
        {
            var item = visible[page * TilesPerPage + index];
            Press(tiles.Controls[index]);
            await Until(() => detail == item && !engine.Changing, "tile chosen");
            return item;
        }

        static async Task<string> Download(string address)
        {
            using (var http = new HttpClient()) return await http.GetStringAsync(address);
        }

        async Task AddList(string address, string user, string password)
        {
            string before = status.Text;
            Answer(Fill("Betöltés", address, user, password));
            Click(this, "Lista hozzáadása");
            await Until(() => !loading && status.Text != before && status.Text != "Kapcsolódás…", "list load");
        }

        int Count(string section) { return library.ContainsKey(section) ? library[section].Count : -1; }

        Dictionary<string, Func<Task>> Jobs()
        {
            return new Dictionary<string, Func<Task>>
            {
                ["add M3U address with its guide"] = async () =>
                {
                    await AddList(jobBase + "/playlist.m3u", "", "");
                    Expect(!saved.Xtream && Count("live") == 3 && Count("movie") > 0 && Count("series") == 2, "M3U sections " + Count("live") + "/" + Count("movie") + "/" + Count("series"));
                    Expect(saved.Epg == jobBase + "/guide.xml", "guide address " + saved.Epg);
                    channels.SelectedIndex = 0;
                    await Until(() => epg.Items.OfType<Programme>().Any(x => x.Current), "XMLTV guide of the channel");
                    await Until(() => rowEpg.Values.Any(x => x.Contains(":")), "current programme on the channel rows");
                },
                ["add Xtream account"] = async () =>
                {
                    await AddList(jobBase, jobUser, jobPassword);
                    Expect(saved.Xtream && saved.Address == jobBase && Count("live") == 3, "Xtream live " + Count("live"));
                    Expect(categories.Items.Cast<Category>().Any(x => x.Name == "Hírek" && x.Count == 2), "live categories");
                    channels.SelectedIndex = 1;
                    await Until(() => epg.Items.OfType<Programme>().Count(x => x.Current) == 1, "Xtream guide");
                },
                ["add get.php link becomes an Xtream login"] = async () =>
                {
                    Click(this, "Filmek");
                    await Until(() => kind == "movie" && !loading, "films section");
                    await AddList(jobBase + "/get.php?username=" + jobUser + "&password=" + jobPassword + "&type=m3u_plus", "", "");
                    Expect(saved.Xtream && saved.User == jobUser && saved.Address == jobBase, "get.php login " + saved.Address);
                    Expect(kind == "live" && heading.Text == "Élő TV" && navigationButtons["Élő TV"].Active && !navigationButtons["Filmek"].Active, "heading after the import: " + heading.Text);
                },
                ["wrong password or empty address keeps the list"] = async () =>
                {
                    var kept = library["live"];
                    await AddList(jobBase, jobUser, "wrong");
                    Expect(status.Text.StartsWith("A lista nem tölthető be") && library["live"] == kept && saved.Password == jobPassword, "wrong password: " + status.Text);
                    status.Text = "";
                    await AddList("", "", "");
                    Expect(status.Text.StartsWith("A lista nem tölthető be") && library["live"] == kept, "empty address: " + status.Text);
                },
                ["file: M3U and Xtream export"] = async () =>
                {
                    string plain = Path.Combine(Path.GetTempPath(), "melmevex-" + Guid.NewGuid().ToString("N") + ".m3u"), export = plain + ".export.m3u";
                    File.WriteAllText(plain, await Download(jobBase + "/playlist.m3u"));
                    File.WriteAllText(export, await Download(jobBase + "/get.php?username=" + jobUser + "&password=" + jobPassword + "&type=m3u"));
                    try
                    {
                        Answer(Pick(plain)); Click(this, "Fájl");
                        await Until(() => !loading && saved.Address == plain, "M3U file load");
                        Expect(!saved.Xtream && Count("live") == 3, "M3U file");
                        Click(this, "Sorozatok");
                        await Until(() => kind == "series" && !loading, "series section");
                        Answer(Pick(export)); Click(this, "Fájl");
                        await Until(() => !loading && saved.Xtream, "export file load");
                        Expect(saved.Address == jobBase && saved.User == jobUser && Count("live") == 3, "export detected as Xtream");
                        Expect(heading.Text == "Élő TV" && navigationButtons["Élő TV"].Active && !navigationButtons["Sorozatok"].Active, "heading after the file: " + heading.Text);
                    }
                    finally { File.Delete(plain); File.Delete(export); }
                },
                ["refresh reloads what is loaded"] = async () =>
                {
                    string added = Path.Combine(jobMedia, "live", "Sport", "Új csatorna.mp4");
                    File.Copy(Directory.GetFiles(Path.Combine(jobMedia, "live", "Sport"))[0], added);
                    try
                    {
                        Click(this, "↻");
                        await Until(() => status.Text == "A listák frissültek.", "refresh");
                        Expect(Count("live") == 4 && visible.Any(x => x.Name == "Új csatorna"), "new channel after refresh");
                    }
                    finally { File.Delete(added); }
                },
                ["sections, categories, favourites, search, order, pages"] = async () =>
                {
                    Click(this, "Filmek");
                    await Until(() => kind == "movie" && !loading, "films section");
                    Expect(heading.Text == "Filmek" && navigationButtons["Filmek"].Active && !navigationButtons["Élő TV"].Active, "navigation");
                    int films = Count("movie");
                    Expect(films > 48 && tiles.Controls.Count == 48 && nextPage.Enabled && !previousPage.Enabled, "first page " + tiles.Controls.Count);
                    Click(this, "Következő ›");
                    Expect(page == 1 && tiles.Controls.Count == films - 48 && !nextPage.Enabled, "second page");
                    Click(this, "‹ Előző");
                    Expect(page == 0 && tiles.Controls.Count == 48, "back to first page");
                    var categorySearch = categories.Parent.Controls.OfType<TextBox>().First();
                    categorySearch.Text = "kal";
                    Expect(categories.Items.Cast<Category>().Select(x => x.Name).SequenceEqual(new[] { "Kaland" }), "category search");
                    categorySearch.Text = "";
                    categories.SelectedIndex = categories.Items.Cast<Category>().ToList().FindIndex(x => x.Name == "Kaland");
                    Expect(group == "Kaland" && visible.Count == 1 && tiles.Controls.Count == 1, "category filter");
                    await Choose(0);
                    Click(this, "★");
                    Expect(categories.Items.Cast<Category>().First(x => x.Name == FavoritesGroup).Count == 1, "favourite counted");
                    categories.SelectedIndex = 1;
                    Expect(visible.Count == 1 && visible[0].Key == saved.Favorites[0], "favourites list");
                    Click(this, "★");
                    Expect(saved.Favorites.Count == 0, "favourite toggled off");
                    categories.SelectedIndex = 0;
                    search.Text = "partok";
                    Expect(visible.Count == 1 && visible[0].Name.Contains("Távoli partok"), "search");
                    search.Text = "";
                    order.SelectedIndex = 1;
                    Expect(visible.Select(x => x.Name).SequenceEqual(visible.Select(x => x.Name).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)), "by name");
                    order.SelectedIndex = 0;
                    Expect(visible.First().Updated >= visible.Last().Updated, "newest first");
                    Click(this, "Sorozatok");
                    await Until(() => kind == "series" && !loading, "series section");
                    Expect(Count("series") == 1 && categories.Items.Cast<Category>().Any(x => x.Name == "Krimi"), "series categories");
                },
                ["detail pane: poster, plot, film details, EPG dialog"] = async () =>
                {
                    Click(this, "Filmek");
                    await Until(() => kind == "movie" && !loading, "films section");
                    search.Text = "partok";
                    await Choose(0);
                    await Until(() => poster.Image != null && detail.Duration > 0, "poster art and film details");
                    Expect(synopsis.Text.Contains("távoli partok felé") && details.Text.Contains("Kaland") && details.Text.Contains(Format(detail.Duration)), "plot and details: " + details.Text);
                    await Until(() => tiles.Controls[0].Controls.OfType<PictureBox>().First().Image != null, "tile art");
                    search.Text = "";
                    Click(this, "Élő TV");
                    await Until(() => kind == "live" && !loading, "live section");
                    channels.SelectedIndex = 0;
                    await Until(() => schedule.Count > 0, "guide");
                    int rows = -1;
                    Answer(dialog => { rows = All(dialog).OfType<ListBox>().First().Items.Count; dialog.Close(); });
                    Click(this, "EPG");
                    Expect(rows == schedule.Count, "EPG dialog rows " + rows);
                },
                ["QR code upload replaces the list, for each kind"] = async () =>
                {
                    Click(this, "Sorozatok");
                    await Until(() => kind == "series" && !loading, "series section");
                    await UploadByQr(new Dictionary<string, string> { ["kind"] = "text", ["text"] = "#EXTM3U\n#EXTINF:-1 group-title=\"Telefon\",Feltöltött\n" + jobBase + "/live/" + jobUser + "/" + jobPassword + "/1.mp4\n" });
                    Expect(status.Text == "Távoli lista betöltve • 1 elem" && Count("live") == 1 && saved.RemoteText.Contains("Feltöltött"), "text: " + status.Text);
                    Expect(heading.Text == "Élő TV" && navigationButtons["Élő TV"].Active && !navigationButtons["Sorozatok"].Active, "heading after the upload: " + heading.Text);
                    await UploadByQr(new Dictionary<string, string> { ["kind"] = "url", ["url"] = jobBase + "/playlist.m3u" });
                    Expect(status.Text.StartsWith("Távoli lista betöltve") && Count("live") == 3 && saved.Address == jobBase + "/playlist.m3u" && !saved.Xtream, "url: " + status.Text);
                    await UploadByQr(new Dictionary<string, string> { ["kind"] = "account", ["base"] = jobBase, ["user"] = jobUser, ["password"] = jobPassword });
                    Expect(saved.Xtream && saved.Address == jobBase && Count("live") == 3 && channels.Items.Count == 3, "account: " + status.Text);
                },
                ["QR code: invalid text keeps the list, closing deletes the session"] = async () =>
                {
                    var kept = library["live"];
                    await UploadByQr(new Dictionary<string, string> { ["kind"] = "text", ["text"] = "invalid" });
                    Expect(status.Text == "A távoli lista nem tölthető be; a korábbi lista megmaradt." && library["live"] == kept && saved.Xtream, "invalid: " + status.Text);
                    string link = await UploadByQr(null);
                    using (var http = new HttpClient())
                    {
                        int code = 0;
                        await Until(() => (code = (int)http.GetAsync(link).Result.StatusCode) == 404, "session deleted");
                    }
                },
                ["update check: same version, newer one verified, wrong checksum refused"] = async () =>
                {
                    string setup = Path.Combine(jobRelease, "MelmeVex.Setup.exe"), updates = Path.Combine(Storage.DirectoryPath, "updates");
                    File.WriteAllText(Path.Combine(jobRelease, "version.txt"), AppVersion.Current);
                    File.WriteAllBytes(setup, Guid.NewGuid().ToByteArray());
                    var other = new MainForm(new Saved { Language = "hu", UpdateChecked = DateTime.UtcNow.Ticks }, false);
                    other.Show();
                    try
                    {
                        string message = null;
                        Answer(settings => { Answer(box => { message = MessageText(box); Click(box, "OK"); }, "MessageBoxForm"); Click(settings, "Frissítés ellenőrzése"); });
                        Click(other, "Beállítások");
                        await Until(() => message != null && !other.updateBusy, "same-version answer");
                        Expect(message == "A legfrissebb MelmeVex van telepítve: " + AppVersion.Current, message);
                        File.WriteAllText(Path.Combine(jobRelease, "version.txt"), "99.0.0");
                        Answer(settings => { Answer(box => { message = MessageText(box); Click(box, "Yes"); }, "MessageBoxForm"); Click(settings, "Frissítés ellenőrzése"); });
                        Click(other, "Beállítások");
                        await Until(() => Directory.Exists(updates) && Directory.GetFiles(updates).Length == 1 && !other.updateBusy, "verified download");
                        Expect(message.StartsWith("Új MelmeVex 99.0.0 érhető el."), "offer: " + message);
                        Expect(File.ReadAllBytes(Directory.GetFiles(updates)[0]).SequenceEqual(File.ReadAllBytes(setup)), "downloaded installer");
                        Answer(settings => { Answer(box => { File.WriteAllBytes(setup, Guid.NewGuid().ToByteArray()); Click(box, "Yes"); }, "MessageBoxForm"); Click(settings, "Frissítés ellenőrzése"); });
                        other.status.Text = "";
                        Click(other, "Beállítások");
                        await Until(() => other.status.Text.Length > 0 && !other.updateBusy, "refused download");
                        Expect(Directory.GetFiles(updates).Length == 1 && other.status.Text == "A frissítés most nem érhető el; a lejátszó tovább használható.", "wrong checksum: " + other.status.Text);
                    }
                    finally { other.Close(); }
                    await Until(() => other.IsDisposed, "second window closed");
                },
                ["live: plays, channel down and up, pause, reconnect"] = async () =>
                {
                    Click(this, "Élő TV");
                    await Until(() => kind == "live" && !loading, "live section");
                    channels.SelectedIndex = 0;
                    await Until(() => current == visible[0] && engine.State == 3, "live playback");
                    Key(this, Keys.Down);
                    await Until(() => current == visible[1] && engine.State == 3 && channels.SelectedIndex == 1, "channel down");
                    Key(this, Keys.Up);
                    await Until(() => current == visible[0] && engine.State == 3 && channels.SelectedIndex == 0, "channel up");
                    volume.Value = 35;
                    // Moving the selection to the channel starts it once more; that start ends first.
                    await Task.Delay(1000);
                    await Until(() => engine.State == 3, "channel up settled");
                    Click(this, "Szünet");
                    await Until(() => engine.State == 4, "paused");
                    Click(this, "Folytatás");
                    await Until(() => engine.State == 3 && pause.Text == "Szünet", "resumed");
                    int before = totalRetries;
                    await Until(() => totalRetries > before, "reconnect once the stream stopped", 40000);
                    Expect(status.Text == "Kapcsolat megszakadt • újracsatlakozás…", status.Text);
                    await Until(() => engine.State == 3 && engine.Time > 0, "playing again");
                },
                ["film: resume question, seek bar, speed, zoom, audio and subtitle tracks"] = async () =>
                {
                    Click(this, "Filmek");
                    await Until(() => kind == "movie" && !loading, "films section");
                    search.Text = "partok";
                    var film = await Choose(0);
                    saved.History[film.Key] = new Mark { Position = 6000, Duration = 12000 };
                    string question = null;
                    Answer(box => { question = MessageText(box); Click(box, "Yes"); }, "MessageBoxForm");
                    Expect(poster.Visible, "a chosen film shows its poster");
                    Click(this, "▶ Lejátszás");
                    await Until(() => current == film && engine.State == 3 && engine.Time >= 5500, "resumed near 6 s");
                    await Until(() => libvlc_media_player_has_vout(Player) > 0 && !poster.Visible, "the picture in the video panel, no poster over it");
                    Expect(question.StartsWith("Folytatod innen: 00:06?"), question);
                    engine.Pause(true); paused = true;
                    seek.Value = 2500;
                    Raise(seek, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                    await Until(() => Math.Abs(engine.Time - engine.Length / 4) < 1000, "seek bar to a quarter");
                    Click(this, "Szünet");
                    Answer(settings => { var boxes = All(settings).OfType<ComboBox>().ToList(); boxes[1].SelectedIndex = 4; boxes[2].SelectedIndex = 5; Click(settings, "Mentés"); });
                    Click(this, "Beállítások");
                    Expect(libvlc_media_player_get_rate(Player) == 2f, "speed 2×");
                    await Until(() => lastCrop == 4, "zoom crop applied");
                    engine.Rate(1f); saved.Zoom = 0;
                    foreach (var subtitles in new[] { false, true })
                    {
                        int chosen = -2;
                        Answer(dialog => { var list = All(dialog).OfType<ListBox>().First(); list.SelectedIndex = list.Items.Count - 1; chosen = ((Engine.Track)list.SelectedItem).Id; Click(dialog, "Kiválasztás"); });
                        Click(this, subtitles ? "Felirat" : "Hang");
                        await Until(() => chosen > -2 && (subtitles ? libvlc_video_get_spu(Player) : libvlc_audio_get_track(Player)) == chosen, (subtitles ? "subtitle" : "audio") + " track " + chosen);
                    }
                    search.Text = "";
                },
                ["full screen: controls hide and come back, keys and buttons"] = async () =>
                {
                    Expect(current != null && current.Kind == "movie", "a film is playing");
                    KeepAnswering("No");
                    Click(this, "Teljes képernyő");
                    Expect(fullMode && fullWindow != null && fullControls.Visible, "full screen");
                    await Until(() => !fullControls.Visible, "controls hidden after 3 s", 6000);
                    // The window the user looks at in full screen is the active one.
                    fullWindow.Activate();
                    await Until(() => Form.ActiveForm == fullWindow, "full screen window active", 3000);
                    Cursor.Position = new Point(fullWindow.Left + (Cursor.Position.X < fullWindow.Left + 400 ? 600 : 200), fullWindow.Top + 200);
                    await Until(() => fullControls.Visible, "controls back after a move", 3000);
                    SeekTime(6000); await Until(() => Math.Abs(engine.Time - 6000) < 800, "at 6 s");
                    Key(fullWindow, Keys.Left); await Until(() => engine.Time < 1500, "left: back 10 s to the start");
                    Key(fullWindow, Keys.Right); await Until(() => engine.Time > 9000, "right: 10 s on");
                    Click(fullWindow, "−10 mp"); await Until(() => engine.Time < 3000, "−10 mp");
                    Click(fullWindow, "+10 mp"); await Until(() => engine.Time > 9000, "+10 mp");
                    SeekTime(3000); await Until(() => Math.Abs(engine.Time - 3000) < 800, "at 3 s");
                    Key(fullWindow, Keys.Space); await Until(() => engine.State == 4, "space pauses");
                    long at = engine.Time;
                    // The frame keys keep playback paused and never move it on by more than a frame.
                    Key(fullWindow, Keys.OemPeriod); Key(fullWindow, Keys.Oemcomma); await Task.Delay(300);
                    Expect(engine.State == 4 && engine.Time <= at + 40, "period and comma step while paused");
                    Key(fullWindow, Keys.M);
                    Key(fullWindow, Keys.Space); await Until(() => engine.State == 3, "space plays");
                    var film = current;
                    Key(fullWindow, Keys.PageDown); await Until(() => current != film && current.Kind == "movie" && engine.State == 3, "page down: next film");
                    Key(fullWindow, Keys.PageUp); await Until(() => current == film && engine.State == 3, "page up: previous film");
                    foreach (var key in new[] { Keys.Escape, Keys.F, Keys.Enter, Keys.F11 })
                    {
                        if (!fullMode) Key(this, Keys.F11);
                        Expect(fullMode, "F11 enters full screen");
                        await Until(() => libvlc_media_player_has_vout(Player) > 0, "the picture in full screen");
                        Key(fullWindow, key);
                        Expect(!fullMode && fullWindow == null && video.Parent == playerHost.Controls[0], key + " leaves full screen");
                    }
                    Click(this, "Élő TV");
                    await Until(() => kind == "live" && !loading, "live section");
                    channels.SelectedIndex = 0;
                    await Until(() => current == visible[0] && engine.State == 3, "live playback");
                    Key(this, Keys.F11);
                    Key(fullWindow, Keys.PageDown);
                    await Until(() => current == visible[1] && engine.State == 3, "page down: next channel in full screen");
                    Key(fullWindow, Keys.Escape);
                    Expect(!fullMode, "Escape leaves full screen");
                },
                ["series: picker, episode buttons, next-episode offer"] = async () =>
                {
                    Click(this, "Sorozatok");
                    await Until(() => kind == "series" && !loading, "series section");
                    KeepAnswering("No");
                    Item picked = null;
                    Action<Form> pick = picker =>
                    {
                        var rows = All(picker).OfType<ListBox>().First();
                        Expect(rows.GetItemText(rows.Items[0]) == "S01E01   Kezdet", "episode row: " + rows.GetItemText(rows.Items[0]));
                        picked = ((EpisodePicker)picker).SelectedEpisode; Click(picker, "▶ Lejátszás");
                    };
                    var series = await Choose(0);
                    Answer(pick);
                    Click(this, "▶ Lejátszás");
                    await Until(() => current != null && current.Kind == "episode" && engine.State == 3, "episode playback");
                    Expect(picked.Episode == 1 && current == picked && parentSeries == series && episodeButtons.All(x => x.Visible), "first episode preselected");
                    Click(this, "Epizód ›");
                    await Until(() => current.Episode == 2 && engine.State == 3 && engine.Time > 1000, "next episode");
                    await Choose(0);
                    Answer(pick);
                    Click(this, "▶ Lejátszás");
                    await Until(() => current != null && current.Episode == 2 && engine.State == 3, "picker on the last watched");
                    Click(this, "‹ Epizód");
                    await Until(() => current.Episode == 1 && engine.State == 3, "previous episode");
                    Form offer = null;
                    Answer(window => offer = window);
                    engine.Seek(10500);
                    await Until(() => current.Episode == 2 && engine.State == 3, "countdown starts the next episode", 30000);
                    Expect(offer is NextEpisodeWindow, "next-episode offer");
                    Click(this, "‹ Epizód");
                    await Until(() => current.Episode == 1 && engine.State == 3, "back to the first");
                    Answer(window => Click(window, "Ne induljon tovább"));
                    engine.Seek(10500);
                    await Until(() => engine.State == PlaybackState.Ended && nextEpisodeDialog == null && endedEpisodeToken == playToken, "offer cancelled", 15000);
                    await Task.Delay(1000);
                    Expect(current.Episode == 1, "cancel keeps the ended episode");
                },
                ["media player: USB / HDD and network folders, play, resume mark"] = async () =>
                {
                    Answer(Browse(Path.Combine(jobMedia, "movie", "Kaland"), "Távoli partok (2021).mp4"));
                    Click(this, "Médialejátszó");
                    await Until(() => kind == "local" && current != null && current.Kind == "local" && engine.State == 3, "local playback");
                    var first = current;
                    Expect(heading.Text == "Médialejátszó" && Count("local") == 1 && saved.MediaDirectory == Path.Combine(jobMedia, "movie", "Kaland"), "local section");
                    await Task.Delay(1000);
                    string share = null;
                    Answer(Browse(Path.Combine(jobMedia, "live", "Sport"), "Sport 1.mp4", browser => share = All(browser).OfType<TextBox>().First().Text));
                    Click(this, "Hálózat");
                    await Until(() => current != null && current.Name == "Sport 1" && engine.State == 3, "network folder playback");
                    Expect(share == @"\\NAS\megosztas", "network entry: " + share);
                    Expect(saved.History.ContainsKey(first.Key) && saved.History[first.Key].Position > 0, "resume mark of the first file");
                },
                ["closing during playback saves the mark and stops the engine"] = async () =>
                {
                    var other = new MainForm(new Saved { Language = "hu" }, true);
                    other.Show();
                    await Until(() => other.engine != null, "engine");
                    var item = LocalMedia.Item(Path.Combine(jobMedia, "live", "Sport", "Sport 1.mp4"));
                    await other.Play(item, null, false);
                    await Until(() => other.engine.State == 3 && other.engine.Time > 500, "playback");
                    other.Close();
                    await Until(() => other.IsDisposed, "window closed");
                    Expect(other.engine == null && other.saved.History.ContainsKey(item.Key) && other.saved.History[item.Key].Position > 0, "mark saved, engine stopped");
                },
                ["settings: saved encrypted and read back at the next start"] = async () =>
                {
                    Storage.Write(new Saved { Language = "hu", UpdateChecked = DateTime.UtcNow.Ticks });
                    var other = new MainForm(Storage.Read(), false);
                    other.Show();
                    try
                    {
                        Answer(settings =>
                        {
                            var boxes = All(settings).OfType<ComboBox>().ToList();
                            var checks = All(settings).OfType<CheckBox>().ToList();
                            boxes[0].SelectedIndex = 3; boxes[1].SelectedIndex = 2; boxes[3].SelectedIndex = Array.IndexOf(UiLanguage.Codes, "de");
                            checks[0].Checked = true; checks[1].Checked = false;
                            Click(settings, "Mentés");
                        });
                        Click(other, "Beállítások");
                        Expect(other.licenseFooter.ForeColor == Accents[3] && other.status.ForeColor == Accents[3], "the new accent recolours the window");
                        Expect(All(other).OfType<Button>().Any(x => x.Text == "Liste hinzufügen"), "German texts");
                        await Until(() => other.monitor.Visible && other.monitor.Text.StartsWith("CPU app:"), "CPU / RAM monitor");
                        var stored = Storage.Read();
                        Expect(stored.Theme == 3 && stored.Zoom == 2 && stored.Monitor && stored.Language == "de" && !stored.AutoReconnect, "settings.bin");
                        Expect(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Storage.DirectoryPath, "settings.bin"))).Contains("\"Language\""), "settings.bin is encrypted");
                    }
                    finally { other.Close(); }
                    await Until(() => other.IsDisposed, "window closed");
                    var next = new MainForm(Storage.Read(), false);
                    next.Show();
                    try
                    {
                        await Until(() => next.engine != null, "next start");
                        Expect(next.Accent == Accents[3] && next.monitor.Visible && next.saved.Zoom == 2 && All(next).OfType<Button>().Any(x => x.Text == "Liste hinzufügen"), "read back at the next start");
                    }
                    finally { next.Close(); UiLanguage.Load("hu"); }
                    await Until(() => next.IsDisposed, "next window closed");
                },
                ["language: the chosen one translates the main window, Magyar restores it"] = async () =>
                {
                    Answer(settings => { All(settings).OfType<ComboBox>().ToList()[3].SelectedIndex = Array.IndexOf(UiLanguage.Codes, "en"); Click(settings, "Mentés"); });
                    Click(this, "Beállítások");
                    var texts = All(this).Where(x => x is Button || x is Label).Select(x => x.Text).ToList();
                    Expect(new[] { "Add playlist", "Live TV", "Movies", "Settings", "CATEGORIES", "▶ Play", "Full screen" }.All(texts.Contains), "English texts");
                    Answer(settings => { All(settings).OfType<ComboBox>().ToList()[3].SelectedIndex = Array.IndexOf(UiLanguage.Codes, "hu"); Click(settings, "Mentés"); });
                    Click(this, "Settings");
                    texts = All(this).Where(x => x is Button || x is Label).Select(x => x.Text).ToList();
                    Expect(new[] { "Lista hozzáadása", "Élő TV", "Filmek", "Beállítások", "KATEGÓRIÁK", "▶ Lejátszás" }.All(texts.Contains) && !texts.Contains("Add playlist"), "Hungarian texts");
                },
                ["idle timer: hours, input, countdown and its buttons, unlimited"] = async () =>
                {
                    var other = new MainForm(new Saved { Language = "hu" }, true);
                    other.Show();
                    Answer(settings => { Answer(idle => { All(idle).OfType<ComboBox>().First().SelectedIndex = 2; Click(idle, "Mentés"); }); Click(settings, "Inaktivitási időzítő"); });
                    Click(other, "Beállítások");
                    await Until(() => other.saved.IdleHours == 2, "two hours stored");
                    other.lastInput = other.idleClock.ElapsedMilliseconds - 3600000;
                    Cursor.Position = new Point(other.Left + (Cursor.Position.X < other.Left + 400 ? 600 : 200), other.Top + 300);
                    await Until(() => other.idleClock.ElapsedMilliseconds - other.lastInput < 3000, "input restarts the period");
                    other.lastInput = other.idleClock.ElapsedMilliseconds - 2 * 3600000 + 240000;
                    other.IdleTick();
                    Expect(other.idlePrompt != null && other.idleCountdown.Text.StartsWith("A lejátszás leáll: 04:00"), "countdown in the last 5 minutes");
                    Click(other.idlePrompt, "Tovább nézem");
                    Expect(other.idlePrompt == null && other.idleClock.ElapsedMilliseconds - other.lastInput < 1000, "Tovább nézem");
                    other.lastInput = other.idleClock.ElapsedMilliseconds - 2 * 3600000 + 60000;
                    other.IdleTick();
                    Answer(idle => { All(idle).OfType<ComboBox>().First().SelectedIndex = 0; Click(idle, "Mentés"); });
                    Click(other.idlePrompt, "Időzítő beállítása");
                    Expect(other.idlePrompt == null && other.saved.IdleHours == 0, "Időzítő beállítása: Végtelen");
                    other.lastInput = -99999999999;
                    other.IdleTick();
                    Expect(other.idlePrompt == null && !other.closing, "Végtelen never closes");
                    other.saved.IdleHours = 4;
                    other.lastInput = other.idleClock.ElapsedMilliseconds - 4 * 3600000 + 1000;
                    other.IdleTick();
                    Click(other.idlePrompt, "Leállítás most");
                    await Until(() => other.IsDisposed, "Leállítás most closes the window");
                },
                ["licence window: refused without the server, footer, no playback"] = async () =>
                {
                    string shown = null, afterRefresh = null, afterPay = null;
                    Answer(async (Form dialog) =>
                    {
                        var text = All(dialog).OfType<Label>().First();
                        await Until(() => text.Text.Contains("Nem sikerült a licenc frissítése."), "refresh refused");
                        shown = text.Text;
                        Click(dialog, "Állapot frissítése");
                        await Until(() => All(dialog).OfType<Button>().All(x => x.Enabled), "refresh again");
                        afterRefresh = text.Text;
                        Click(dialog, "Kód / Fizetés");
                        await Until(() => text.Text.StartsWith("A fizetési oldal nem nyitható meg."), "payment refused");
                        afterPay = text.Text;
                        dialog.Close();
                    });
                    Click(this, "Licenc");
                    await Until(() => afterPay != null, "licence window");
                    Expect(shown.Contains("Eszközkód: \nLicenc ellenőrzése szükséges") && afterRefresh == shown && afterPay.Contains("Nem sikerült a licenc frissítése."), shown);
                    Expect(licenseFooter.Text == "Aktiválási kód: — · Licenc ellenőrzése szükséges", licenseFooter.Text);
                    var other = new MainForm(new Saved { Language = "hu", UpdateChecked = DateTime.UtcNow.Ticks }, false);
                    other.Show();
                    try
                    {
                        await Until(() => other.engine != null, "engine");
                        bool window = false;
                        Answer(dialog => { window = dialog is LicenseDialog; dialog.Close(); });
                        await other.Play(LocalMedia.Item(Path.Combine(jobMedia, "live", "Sport", "Sport 1.mp4")), null, false);
                        Expect(window && other.current == null && other.engine.State == 0, "playback refused, licence window shown");
                    }
                    finally { other.Close(); }
                    await Until(() => other.IsDisposed, "window closed");
                },
                ["the saved playlist loads at the next start"] = async () =>
                {
                    var next = new MainForm(Json.Parse<Saved>(Json.Stringify(saved)), true);
                    next.Show();
                    try
                    {
                        await Until(() => next.Count("live") == 3 && next.channels.Items.Count == 3, "list at start");
                        Expect(next.provider != null && next.provider.Settings.Xtream, "provider at start");
                    }
                    finally { next.Close(); }
                    await Until(() => next.IsDisposed, "second window closed");
                },
            };
        }
    }
}
