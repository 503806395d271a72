/*
 * Self-tests for the player that report through an output file in the application folder and a
 * return code. Run calls the static logic of each area (playback control visibility, countdowns,
 * idle timing, provider parsing, settings serialization, encrypted storage, local media browsing)
 * in a fixed sequence, using temporary files and folders that it removes in finally blocks.
 * NextEpisodeSmoke opens the real next-episode window twice, invisibly, and drives it with
 * WinForms timers. Each helper counts passes in the shared static count, and the first failed
 * check aborts the rest of the sequence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
namespace MelmeVex {
    public static class Tests {
        /// <summary>
        /// Number of passed checks. It is static and never reset, so calling Run twice in one
        /// process adds to the earlier total.
        /// </summary>
        static int count;
        /// <summary>
        /// Stops the run at the first false value by throwing an exception whose message carries
        /// the check name; only passing checks increase count.
        /// </summary>
        static void Check(bool value, string name) { if (!value) throw new Exception("Failed: " + name); count++; }
        /// <summary>
        /// Shows the modal dialog twice with Opacity 0, so it runs a real message loop without
        /// showing anything. Each timer Tick runs on that loop while ShowDialog blocks. A failure
        /// throws out of this method instead of returning a nonzero value.
        /// </summary>
        public static int NextEpisodeSmoke() {
            List<string> passes = new List<string>();
            // The clock delegate returns 0 elapsed milliseconds, so the countdown cannot close the
            // dialog on its own. Only the timer below can end it.
            using (NextEpisodeWindow window = new NextEpisodeWindow("Teszt S01E02", Color.Black, Color.White, () => 0L)) {
                window.Opacity = 0;
                Timer cancelTimer = new Timer { Interval = 300 };
                cancelTimer.Tick += (sender, args) => {
                    cancelTimer.Stop();
                    // Checks that the dialog's default Enter action is the button with this exact
                    // caption. It then closes the dialog by setting DialogResult, which ends the
                    // modal ShowDialog.
                    if (window.AcceptButton == null || ((Button)window.AcceptButton).Text != "Ne induljon tovább") throw new Exception("Cancel is not the default action");
                    window.DialogResult = DialogResult.Cancel;
                };
                cancelTimer.Start();
                if (window.ShowDialog() != DialogResult.Cancel) throw new Exception("Cancel failed");
                passes.Add("Default cancel=PASS");
            }
            // A captured local that both the clock delegate and the timer read. Changing it from
            // 9000 to 10000 moves the window's clock forward without any real waiting.
            long elapsed = 9000;
            using (NextEpisodeWindow window = new NextEpisodeWindow("Teszt S01E02", Color.Black, Color.White, () => elapsed)) {
                window.Opacity = 0;
                Timer timer = new Timer { Interval = 400 };
                // Calls the private UpdateCountdown through reflection instead of waiting for the
                // window's own timer. This test depends on that method name and its parameterless
                // signature. At 10000 ms the countdown reaches zero, and the dialog is expected to
                // close with OK.
                timer.Tick += (sender, args) => { elapsed = 10000; timer.Stop(); typeof(NextEpisodeWindow).GetMethod("UpdateCountdown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null); };
                timer.Start();
                if (window.ShowDialog() != DialogResult.OK) throw new Exception("Automatic continuation failed");
                timer.Dispose();
                passes.Add("Countdown zero starts next=PASS");
            }
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "next-episode-smoke.txt"), passes);
            return 0;
        }
        /// <summary>
        /// Returns 0 and writes the pass count when every check passes. On the first exception it
        /// writes only the message to self-test.txt and returns 1.
        /// </summary>
        public static int Run() {
            try {
                // The chrome starts at (500,500) at time 0 and is visible at first. The next two
                // checks pin the hide boundary: still visible at 2999 ms, hidden at exactly 3000
                // ms.
                PlaybackChrome chrome = new PlaybackChrome(new Point(500, 500), 0);
                Check(chrome.Update(new Point(502, 498), 2999, false), "Initial playback controls visible briefly");
                Check(!chrome.Update(new Point(500, 500), 3000, false), "Controls hide after three seconds");
                // Moves the pointer by at most 7 px horizontally and 5 px vertically, at 100 ms
                // steps from 3100 to 23000 ms. Movement this small must never show the controls.
                for (int i = 0; i < 200; i++) chrome.Update(new Point(500 + (i % 8), 500 - (i % 6)), 3100 + i * 100, false);
                Check(!chrome.Visible, "Repeated tiny mouse jitter does not reveal controls");
                // A 100 px jump shows the controls at 24000. A 1 px move at 27000 does not extend
                // that, so they hide 3000 ms after the large move. The dragging flag keeps them
                // visible at 28000, and they hide again at 31000.
                Check(chrome.Update(new Point(600, 500), 24000, false), "Large mouse displacement reveals controls");
                Check(!chrome.Update(new Point(601, 500), 27000, false), "Tiny movement does not extend visibility");
                Check(chrome.Update(new Point(601, 500), 28000, true), "Seek dragging keeps controls usable");
                Check(!chrome.Update(new Point(601, 500), 31000, false), "Controls hide again after interaction ends");
                DateTime start = new DateTime(2026, 1, 1);
                Programme programme = new Programme { Start = start, End = start.AddHours(1) };
                // Halfway through a one-hour programme gives 50, after its end the value is
                // clamped to 100, and a programme without times gives -1.
                Check(programme.Progress(start.AddMinutes(30)) == 50 && programme.Progress(start.AddHours(2)) == 100 && new Programme().Progress(start) == -1, "EPG time progress and invalid data");
                // The countdown is ten seconds, rounded up to whole seconds. For example, 9001 ms
                // elapsed leaves 999 ms, which shows as 1.
                Check(EpisodeCountdownClock.Remaining(0) == 10 && EpisodeCountdownClock.Remaining(9001) == 1 && EpisodeCountdownClock.Remaining(10000) == 0, "Next episode waits ten seconds and rounds up");
                Check(new Saved().IdleHours == 4 && Json.Parse<Saved>("{}").IdleHours == 4, "Old/new settings default to four idle hours");
                // A four-hour limit is 14,400,000 ms. After 14,100,000 ms, 300,000 ms (five
                // minutes) remain.
                Check(IdleClock.Remaining(0, 14100000, 4) == 300000, "Five-minute warning boundary");
                Check(IdleClock.Remaining(0, 14400000, 4) == 0, "Idle deadline expires");
                // A limit of 0 hours means no limit, reported as long.MaxValue.
                Check(IdleClock.Remaining(0, 9999999999, 0) == long.MaxValue, "Unlimited idle time");
                // 14 hours is accepted (50,400,000 ms), while 15 falls back to the default of 4.
                Check(IdleClock.Remaining(0, 0, 14) == 50400000 && IdleClock.Hours(15) == 4, "Fourteen-hour limit and invalid settings");
                Check(IdleClock.Display(300000) == "05:00" && IdleClock.Display(1) == "00:01", "Visible countdown rounds up");
                // The %26 in the password must be URL-decoded to &. The address keeps only the
                // scheme, host and port.
                Saved web = Provider.FromAddress("http://localhost:8000/get.php?username=demo&password=a%26b&type=m3u", "", "");
                Check(web.Xtream && web.User == "demo" && web.Password == "a&b" && web.Address == "http://localhost:8000", "get.php converts to Xtream and decodes password");
                bool rejectedScheme = false;
                try { Provider.FromAddress("file:///c:/test", "", ""); } catch { rejectedScheme = true; }
                Check(rejectedScheme, "Reject file scheme");
                // One playlist with three entries covers the movie, live and series URL paths. The
                // first entry has a comma inside its display name, and the group names must keep
                // their order.
                var list = Provider.ParseM3u("#EXTM3U\n#EXTINF:-1 tvg-id=\"channel1\" group-title=\"SCI OLD\" tvg-logo=\"https://example.com/a.jpg\",Film, második név\nhttps://example.com/movie/user/pass/4.mp4\n#EXTINF:-1 group-title=\"NEW 2026\",Live\nhttps://example.com/live/u/p/1.ts\n#EXTINF:-1 group-title=\"SOROZAT\",Epizód\nhttps://example.com/series/u/p/3.mp4");
                Check(list.Count == 3, "M3U item count");
                Check(list[0].Kind == "movie" && list[1].Kind == "live" && list[2].Kind == "episode", "M3U media separation");
                Check(list[0].Name == "Film, második név", "Commas retained in titles");
                Check(list[0].Group == "SCI OLD" && list[1].Group == "NEW 2026", "Category order retained");
                Check(list[0].EpgId == "channel1", "EPG ID retained");
                // Base64 text that decodes as UTF-8 is returned decoded. Plain text that is not
                // valid base64 comes back unchanged.
                Check(Provider.Decode(Convert.ToBase64String(Encoding.UTF8.GetBytes("Ősi idegenek"))) == "Ősi idegenek", "EPG base64 UTF8");
                Check(Provider.Decode("Nem base64 cím") == "Nem base64 cím", "Plain EPG titles retained");
                Saved saved = new Saved { Address = "https://example.com", User = "test", Password = "secret", Theme = 4 };
                saved.History["movie:7"] = new Mark { Position = 23000, Seen = DateTime.Now };
                Saved reread = Json.Parse<Saved>(Json.Stringify(saved));
                Check(reread.History["movie:7"].Position == 23000 && reread.Theme == 4, "Saved history round trip");
                // Only the programme that falls within today should remain. The one from two days
                // ago is dropped.
                List<Programme> epg = new List<Programme> { new Programme { Start = DateTime.Today.AddHours(9), End = DateTime.Today.AddHours(10) }, new Programme { Start = DateTime.Today.AddDays(-2), End = DateTime.Today.AddDays(-1) } };
                Check(Provider.Today(epg).Count == 1, "EPG day filtering");
                Check(list[0].Key != list[1].Key, "Stable media identity");
                string localPath = Path.Combine(Path.GetTempPath(), "vibe-test-" + Guid.NewGuid() + ".m3u");
                try {
                    // With a group title present, the file itself stays the source (not Xtream).
                    File.WriteAllText(localPath, "#EXTM3U\n#EXTINF:-1 group-title=\"Magyar TV\",M1\nhttps://example.org/live/demo/test/1.ts");
                    Saved localSource = Provider.FromM3uFile(localPath);
                    Check(!localSource.Xtream && localSource.Address == localPath, "Local M3U retains file source");
                    // Entries without groups whose URLs follow the live/user/password/id path are
                    // turned back into an Xtream source at the URLs' scheme and host.
                    File.WriteAllText(localPath, "#EXTM3U\n#EXTINF:-1,Film (2026)\nhttps://example.org/live/demo/test/1.ts\n#EXTINF:-1,M1\nhttps://example.org/live/demo/test/2.ts");
                    Saved apiSource = Provider.FromM3uFile(localPath);
                    Check(apiSource.Xtream && apiSource.Address == "https://example.org", "Flattened M3U restores API catalogue");
                } finally { File.Delete(localPath); }
                Check(Json.Parse<Saved>("{}").AutoReconnect, "Old configuration defaults to reconnect enabled");
                Check(Json.Parse<Saved>(Json.Stringify(new Saved { Language = "de", Monitor = true })).Language == "de", "Language preference persists");
                var movie = Json.Object("{\"stream_icon\":\"https://example.org/movie.jpg\",\"cover\":\"https://example.org/series.jpg\"}");
                Check(Provider.Artwork(movie, "movie") == "https://example.org/movie.jpg", "Movie artwork uses stream_icon");
                Check(Provider.Artwork(movie, "series") == "https://example.org/series.jpg", "Series artwork uses cover");
                Check(Provider.Artwork(Json.Object("{\"cover\":\"https://example.org/fallback.jpg\"}"), "movie") == "https://example.org/fallback.jpg", "Movie artwork cover fallback");
                Check(Provider.DurationOf(Json.Object("{\"duration_secs\":5459}")) == 5459000L, "Provider duration seconds used when engine duration is unknown");
                Check(Provider.DurationOf(Json.Object("{\"duration\":\"01:30:59\"}")) == 5459000L, "Provider duration HH:mm:ss fallback");
                Check(Provider.DurationOf(Json.Object("{\"duration_secs\":-1,\"duration\":\"invalid\"}")) == 0L, "Invalid duration is rejected");
                // Version strings that cannot be parsed never count as newer. The current version
                // is not newer than itself.
                Check(RemoteTransport.Newer("99.0.0") && !RemoteTransport.Newer(AppVersion.Current) && !RemoteTransport.Newer("0.3.5") && !RemoteTransport.Newer("invalid"), "Update version comparison");
                // A text payload is kept inside the settings object rather than written to a file.
                // The same object is later written through Storage to confirm that it is encrypted
                // at rest.
                Saved remote = RemoteTransport.Source(Json.Object("{\"type\":\"text\",\"text\":\"#EXTM3U\\n#EXTINF:-1,Remote\\nhttps://example.org/test.ts\\n\"}"), out string remoteHash);
                Check(!File.Exists(remote.Address) && remote.RemoteText.Contains("Remote"), "Remote text remains in encrypted settings instead of plaintext files");
                using (Provider remoteProvider = new Provider(remote)) {
                    remoteProvider.Login(CancellationToken.None).GetAwaiter().GetResult();
                    Check(remoteProvider.Load("live", CancellationToken.None).GetAwaiter().GetResult().Count == 1, "Remote M3U imports without a local file");
                }
                bool rejectedInvalidRemote = false;
                // A payload without a valid playlist header must throw. Without that, a bad remote
                // message could replace the working source.
                try { RemoteTransport.Source(Json.Object("{\"type\":\"text\",\"text\":\"invalid\"}"), out remoteHash); } catch { rejectedInvalidRemote = true; }
                Check(rejectedInvalidRemote, "Invalid remote M3U is rejected before replacing source");
                // Points Storage at a throwaway folder. The finally block restores the previous
                // path so later code keeps using the real settings location.
                string old = Storage.DirectoryPath;
                try {
                    Storage.DirectoryPath = Path.Combine(Path.GetTempPath(), "vibe-remote-test-" + Guid.NewGuid().ToString("N"));
                    remote.WebRevision = 7;
                    remote.WebAck = 7;
                    Storage.Write(remote);
                    Saved readRemote = Storage.Read();
                    Check(readRemote.RemoteText == remote.RemoteText && readRemote.WebRevision == 7, "Remote payload and web sync survive encrypted restart");
                    // Decodes the raw settings bytes as UTF-8 and looks for the stream host. If
                    // the text is found, the settings file is not encrypted.
                    Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Storage.DirectoryPath, "settings.bin"))).Contains("example.org"), "Remote stream URLs encrypted at rest");
                    Directory.Delete(Storage.DirectoryPath, true);
                } finally { Storage.DirectoryPath = old; }
                string mediaDirectory = Path.Combine(Path.GetTempPath(), "vibe-media-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(mediaDirectory);
                Directory.CreateDirectory(Path.Combine(mediaDirectory, "Folder"));
                // Includes an uppercase video extension, a non-video file and a subtitle file.
                // Browse is expected to return the subfolder plus the two videos, with the
                // subfolder first.
                string[] localFiles = { "Film #1 é.MKV", "other.mp4", "notes.txt", "Film #1 é.srt" };
                try {
                    foreach (string name in localFiles) File.WriteAllText(Path.Combine(mediaDirectory, name), "test");
                    var nodes = LocalMedia.Browse(mediaDirectory);
                    Check(nodes.Count == 3 && nodes[0].Folder, "Local browser lists folders first and filters non-video files");
                    Item decoded = LocalMedia.Item(Path.Combine(mediaDirectory, localFiles[0]));
                    // The same file name in a subfolder must produce a different resume key than
                    // the top-level file.
                    Item nested = LocalMedia.Item(Path.Combine(mediaDirectory, "Folder", localFiles[0] ));
                    // Turning the path into a file URI and back must keep spaces, the accented
                    // letter and # unchanged.
                    Check(decoded.Kind == "local" && new Uri(decoded.Url).LocalPath == Path.Combine(mediaDirectory, localFiles[0]), "Unicode, spaces and # survive local file URI roundtrip");
                    Check(decoded.Key != nested.Key, "Same filenames in different folders have separate resume keys");
                    // UNC paths exist only where the separator is a backslash (not under Mono on Linux).
                    if (Path.DirectorySeparatorChar == '\\') {
                    Item network = LocalMedia.Item(@"\\NAS\Filmek\Film #1 é.mkv");
                    Check(new Uri(network.Url).IsUnc && new Uri(network.Url).Host.Equals("nas", StringComparison.OrdinalIgnoreCase), "Windows network share creates a file URI");
                    }
                    bool missingRejected = false;
                    // A missing folder must raise an IOException rather than return an empty list.
                    try { LocalMedia.Browse(Path.Combine(mediaDirectory, "unplugged")); } catch (IOException) { missingRejected = true; }
                    Check(missingRejected, "Unavailable media folder reports an error");
                    Saved mediaSettings = new Saved { Address = "https://example.invalid/list", MediaDirectory = mediaDirectory };
                    Saved reloaded = Json.Parse<Saved>(Json.Stringify(mediaSettings));
                    Check(reloaded.MediaDirectory == mediaDirectory && reloaded.Address == mediaSettings.Address, "Last media folder survives settings serialization without changing IPTV source");
                } finally {
                    // The files are deleted one by one before the folders, because
                    // Directory.Delete without recursion fails on a non-empty folder.
                    foreach (string name in localFiles) File.Delete(Path.Combine(mediaDirectory, name));
                    Directory.Delete(Path.Combine(mediaDirectory, "Folder"));
                    Directory.Delete(mediaDirectory);
                }
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), count + " tests passed", Encoding.UTF8);
                return 0;
            } catch (Exception error) {
                // No encoding is given here, unlike the success path, so the message is written
                // with the File.WriteAllText default encoding.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), error.Message);
                return 1;
            }
        }
    }
}
