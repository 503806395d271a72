/*
 * Starts the application: it sets the TLS protocol and WinForms rendering defaults, then branches
 * on command-line flags. Test flags return their result as the exit code without opening a window.
 * Smoke flags build a MainForm from empty Saved settings instead of Storage.Read, then attach
 * Shown handlers that run a scripted check and often save a PNG beside the executable before
 * closing. Any exception shows a message box and returns exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelmeVex
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Set before any web request so HTTPS connections negotiate TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Both rendering calls must run before the first window is created;
            // SetCompatibleTextRenderingDefault throws if called after that.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The first matching test flag wins, and its return value becomes the process exit
                // code.
                if (args.Contains("--self-test")) return Tests.Run();
                if (args.Contains("--next-episode-smoke")) return Tests.NextEpisodeSmoke();
                if (args.Contains("--job-tests")) return MainForm.JobTests(args);
                // --monitor-smoke is not in this list, so its Monitor setting only applies
                // alongside one of these flags.
                bool smoke = args.Contains("--idle-smoke") || args.Contains("--local-browser-smoke") || args.Contains("--local-media-smoke") || args.Contains("--design-smoke") || args.Contains("--smoke") || args.Contains("--media-smoke") || args.Contains("--catalogue-smoke") || args.Contains("--playback-smoke");
                var form = new MainForm(smoke ? new Saved { Monitor = args.Contains("--monitor-smoke") } : Storage.Read(), smoke);
                // These handlers read args[1], so the input must be the second argument wherever
                // the flag itself appears.
                if (args.Contains("--playback-smoke")) form.Shown += async (s, e) => await form.TestPlayback(args[1]);
                if (args.Contains("--media-smoke")) form.Shown += async (s, e) => await form.LocalMediaSmoke(args[1]);
                if (args.Contains("--smoke") || args.Contains("--catalogue-smoke")) form.Shown += (s, e) =>
                {
                    form.LoadDemo(new List<Item> { new Item { Id = "1", Name = "Tesztcsatorna", Group = "Magyar TV" }, new Item { Id = "2", Name = "Második csatorna", Group = "Sport" } });
                    if (args.Contains("--catalogue-smoke")) form.LoadCatalogueDemo();
                    // The WinForms timer ticks on the UI thread, so the 1.5 s delay lets the demo
                    // lay out and paint before the snapshot.
                    var t = new Timer { Interval = 1500 };
                    // Stopping first makes the tick run only once.
                    t.Tick += (x, y) => { t.Stop(); form.Snapshot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke.png")); form.Close(); };
                    t.Start();
                };
                if (args.Contains("--design-smoke"))
                {
                    form.ShowInTaskbar = false;
                    form.Opacity = 0;
                    form.Shown += (sender, e) =>
                    {
                        // For example, --compact gives 1180×700; otherwise the size is 1480×920.
                        form.Size = new System.Drawing.Size(args.Contains("--compact") ? 1180 : 1480, args.Contains("--compact") ? 700 : 920);
                        form.LoadDesignDemo(args.Contains("--films"));
                        var capture = new Timer { Interval = 1200 };
                        capture.Tick += (x, y) =>
                        {
                            capture.Stop();
                            // --compact takes precedence, so --compact with --films is saved as
                            // design-compact.png even though films were loaded.
                            form.Snapshot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args.Contains("--compact") ? "design-compact.png" : args.Contains("--films") ? "design-films.png" : "design-live.png"));
                            form.Close();
                        };
                        capture.Start();
                    };
                }
                if (args.Contains("--local-media-smoke")) { form.Opacity = 0; form.ShowInTaskbar = false; form.Shown += async (sender, e) => await form.RunLocalMediaTest(args[1]); }
                if (args.Contains("--local-browser-smoke")) { form.Opacity = 0; form.ShowInTaskbar = false; form.Shown += (sender, e) => form.LocalBrowserSmoke(args[1]); }
                if (args.Contains("--idle-smoke")) { form.Opacity = 0; form.ShowInTaskbar = false; form.Shown += async (s, e) => await form.IdleSmoke(args[1]); }
                // Blocks until the form closes, then returns 0 whatever the smoke handlers found.
                Application.Run(form);
                return 0;
            }
            catch (Exception) { MessageBox.Show("Az alkalmazás nem indult. A teljes ZIP-et csomagold ki, majd indítsd a MelmeVex.exe fájlt.", "MelmeVex"); return 1; }
        }
    }
}
