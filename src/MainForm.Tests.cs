using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeVex
{
    /// <summary>
    /// Job tests: each job runs through the main window as Program builds it for its test modes,
    /// by its own buttons, against the stand-ins in stubs/. Run as
    /// MelmeVex.exe --job-tests PROVIDER-ADDRESS USER PASSWORD MEDIA-FOLDER RELEASE-FOLDER, with the
    /// service settings of MelmeVex.exe.config pointed at stubs/service.py; every case writes a
    /// PASS or FAIL line to job-tests.txt beside the exe.
    /// </summary>
    public sealed partial class MainForm
    {
        static readonly List<string> jobResults = new List<string>();
        static string jobBase, jobUser, jobPassword, jobMedia, jobRelease;

        internal static int JobTests(string[] args)
        {
            int at = Array.IndexOf(args, "--job-tests");
            jobBase = args[at + 1]; jobUser = args[at + 2]; jobPassword = args[at + 3]; jobMedia = args[at + 4]; jobRelease = args[at + 5];
            var form = new MainForm(new Saved { Language = "hu" }, true);
            form.Shown += async (s, e) =>
            {
                foreach (var job in form.Jobs()) await form.Case(job.Key, job.Value);
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "job-tests.txt"), jobResults);
                form.Close();
            };
            Application.Run(form);
            return 0;
        }

        async Task Case(string name, Func<Task> body)
        {
            string result;
            try { await body(); result = "PASS " + name; }
            catch (Exception error) { result = "FAIL " + name + ": " + error.Message.Replace("\n", " "); }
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
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(x => x != this).ToList()) dialog.Close();
            await Until(() => !loading, "idle after " + name);
        }

        static void Expect(bool value, string what) { if (!value) throw new Exception(what); }

        static async Task Until(Func<bool> condition, string what, int milliseconds = 20000)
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
        static void Answer(Action<Form> fill)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                var opened = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x) && x.Visible);
                if (opened == null) return;
                timer.Dispose();
                fill(opened);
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

        static string MessageText(Form box) { return box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(box) as string ?? box.Text; }

        /// <summary>
        /// Opens "QR-kód", checks that the dialog shows the code and the link, and sends the form
        /// fields from the phone's side through the upload page; null fields close the dialog.
        /// </summary>
        async Task<string> UploadByQr(Dictionary<string, string> fields)
        {
            string link = null, before = status.Text;
            Answer(async dialog =>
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
                    await AddList(jobBase + "/get.php?username=" + jobUser + "&password=" + jobPassword + "&type=m3u_plus", "", "");
                    Expect(saved.Xtream && saved.User == jobUser && saved.Address == jobBase, "get.php login " + saved.Address);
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
                        Answer(Pick(export)); Click(this, "Fájl");
                        await Until(() => !loading && saved.Xtream, "export file load");
                        Expect(saved.Address == jobBase && saved.User == jobUser && Count("live") == 3, "export detected as Xtream");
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
                    Press(tiles.Controls[0]);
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
                    Press(tiles.Controls[0]);
                    await Until(() => poster.Image != null && detail.Duration > 0, "poster art and film details");
                    Expect(synopsis.Text.Contains("távoli partok felé") && details.Text.Contains("Kaland") && details.Text.Contains("00:12"), "plot and details: " + details.Text);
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
                    await UploadByQr(new Dictionary<string, string> { ["kind"] = "text", ["text"] = "#EXTM3U\n#EXTINF:-1 group-title=\"Telefon\",Feltöltött\n" + jobBase + "/live/" + jobUser + "/" + jobPassword + "/1.mp4\n" });
                    Expect(status.Text == "Távoli lista betöltve • 1 elem" && Count("live") == 1 && saved.RemoteText.Contains("Feltöltött"), "text: " + status.Text);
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
                        Answer(settings => { Answer(box => { message = MessageText(box); Click(box, "OK"); }); Click(settings, "Frissítés ellenőrzése"); });
                        Click(other, "Beállítások");
                        await Until(() => message != null, "same-version answer");
                        Expect(message == "A legfrissebb MelmeVex van telepítve: " + AppVersion.Current, message);
                        File.WriteAllText(Path.Combine(jobRelease, "version.txt"), "99.0.0");
                        Answer(settings => { Answer(box => { message = MessageText(box); Click(box, "Yes"); }); Click(settings, "Frissítés ellenőrzése"); });
                        Click(other, "Beállítások");
                        await Until(() => Directory.Exists(updates) && Directory.GetFiles(updates).Length == 1 && !other.updateBusy, "verified download");
                        Expect(message.StartsWith("Új MelmeVex 99.0.0 érhető el."), "offer: " + message);
                        Expect(File.ReadAllBytes(Directory.GetFiles(updates)[0]).SequenceEqual(File.ReadAllBytes(setup)), "downloaded installer");
                        Answer(settings => { Answer(box => { File.WriteAllBytes(setup, Guid.NewGuid().ToByteArray()); Click(box, "Yes"); }); Click(settings, "Frissítés ellenőrzése"); });
                        other.status.Text = "";
                        Click(other, "Beállítások");
                        await Until(() => other.status.Text.Length > 0 && !other.updateBusy, "refused download");
                        Expect(Directory.GetFiles(updates).Length == 1 && other.status.Text == "A frissítés most nem érhető el; a lejátszó tovább használható.", "wrong checksum: " + other.status.Text);
                    }
                    finally { other.Close(); }
                    await Until(() => other.IsDisposed, "second window closed");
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
