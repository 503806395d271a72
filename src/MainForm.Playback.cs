/*
 * Playback control for the form: picking an episode of a series, starting any item, stepping
 * between episodes or live channels, offering the next episode when one ends, and refreshing the
 * license. Every start goes through Play, which checks the license, stores the outgoing position,
 * offers to resume, resets per-playback state and increments playToken. Code that awaits compares
 * a captured token with playToken so that only the latest start updates the form.
 * SelectEpisodesAsync fills episodeQueue, and Play sets parentSeries; PlayEpisode and
 * OfferNextEpisode step through both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelmeVex
{
    public sealed partial class MainForm : Form
    {
        async Task SelectEpisodesAsync(Item item)
        {
            if (item.Kind == "series")
            {
                if (provider == null) return;
                // watch stays disabled while the list loads and the picker is open; the finally
                // turns it back on after success, cancel or failure.
                watch.Enabled = false;
                status.Text = "Epizódok betöltése…";
                try
                {
                    // episodeQueue is replaced before the empty check, so later episode stepping
                    // uses this series' list.
                    episodeQueue = await provider.Episodes(item, lifetime.Token);
                    if (episodeQueue.Count == 0)
                    {
                        status.Text = "Nincs elérhető epizód.";
                        return;
                    }
                    Mark mark;
                    // With no history for the series, mark stays null and the picker gets an empty
                    // episode id.
                    saved.History.TryGetValue(item.Key, out mark);
                    var dialog = new EpisodePicker(item.Name, episodeQueue, mark == null ? "" : mark.EpisodeId, Background, Card, Accent);
                    Item chosen;
                    try
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        chosen = dialog.SelectedEpisode;
                    }
                    finally { dialog.Dispose(); }
                    if (chosen != null) await Play(chosen, item, false);
                }
                catch { status.Text = "Az epizódlista nem tölthető be. Próbáld újra."; }
                finally { watch.Enabled = true; }
                return;
            }
            if (item.Kind == "movie" && item.Duration <= 0 && provider != null)
            {
                // Fetches details only for a movie with no known duration; an error is ignored and
                // playback still starts.
                try { await provider.Details(item, lifetime.Token); } catch { }
            }
            await Play(item, null, false);
        }
        async Task PlayEpisode(int delta)
        {
            if (current == null || current.Kind != "episode" || engine.Changing) return;
            // Example: at index 3 of 5 episodes, delta +1 plays index 4; from index 4 the next
            // index would be 5, so nothing happens, as with an episode not in the queue.
            int index = episodeQueue.FindIndex(x => x.Key == current.Key);
            int next = index + delta;
            if (index < 0 || next < 0 || next >= episodeQueue.Count) return;
            await Play(episodeQueue[next], parentSeries, false);
        }
        async Task OfferNextEpisode()
        {
            // endedEpisodeToken equal to playToken means this playback was already offered a next
            // episode, so repeated end events prompt only once.
            if (closing || current == null || current.Kind != "episode" || parentSeries == null ||
                endedEpisodeToken == playToken || nextEpisodeDialog != null ||
                engine.Changing || engine.State != PlaybackState.Ended) return;
            int index = episodeQueue.FindIndex(x => x.Key == current.Key);
            if (index < 0 || index + 1 >= episodeQueue.Count) return;
            endedEpisodeToken = playToken;
            int token = playToken;
            // Captured before the modal dialog because the user may start other playback while it
            // is open.
            Item ended = current, next = episodeQueue[index + 1], parent = parentSeries;
            // The position is stored before asking, so it is kept even if the offer is declined.
            SaveMark();
            Save();
            using (var dialog = new NextEpisodeWindow(next.Name, Card, Color.White, null))
            {
                nextEpisodeDialog = dialog;
                DialogResult choice;
                try { choice = dialog.ShowDialog(fullWindow == null ? (IWin32Window)this : fullWindow); }
                finally { nextEpisodeDialog = null; }
                // Plays only if nothing changed during the dialog; automatic true skips the resume
                // question and starts from the beginning.
                if (choice == DialogResult.OK && !closing && token == playToken && ReferenceEquals(current, ended) && engine.State == PlaybackState.Ended)
                    await Play(next, parent, true);
            }
        }
        async Task Play(Item item, Item parent, bool automatic)
        {
            CancelNextEpisode();
            if (engine == null || closing) return;
            // In testing mode the license is not checked; otherwise one refresh is tried before
            // the license window is shown.
            if (!testing && !license.Allowed)
            {
                await license.Refresh();
                UpdateLicenseFooter();
                if (!license.Allowed) { LicenseWindow(); return; }
            }
            // Saves the position of the item being left, before current is replaced.
            SaveMark();
            // A resume point is taken only for a manual start of an unfinished item in history.
            pendingSeek = !automatic && saved.History.TryGetValue(item.Key, out Mark old) && !old.Done ?
                old.Position : 0;
            if (item.Kind != "live" && pendingSeek > 1000 &&
                MessageBox.Show(this, "Folytatod innen: " + Format(pendingSeek) + "?\nNem: lejátszás elölről.",
                    item.Name, MessageBoxButtons.YesNoCancel) is var ask)
            {
                // Cancel returns before any state has changed; No starts from the beginning.
                if (ask == DialogResult.Cancel) return;
                if (ask == DialogResult.No) pendingSeek = 0;
            }
            current = item;
            parentSeries = parent;
            detail = item;
            paused = false;
            pause.Text = "Szünet";
            // LastKey changes only for live items.
            saved.LastKey = item.Kind == "live" ? item.Key : saved.LastKey;
            lastTime = -1;
            started = lastProgress = DateTime.Now;
            stable = retryAt = DateTime.MinValue;
            retries = 0;
            lastCrop = -1;
            // Results of an earlier start that finishes later are ignored by comparing against
            // this token.
            int token = ++playToken;
            ShowDetail(item);
            status.Text = "Lejátszás indul…";
            try
            {
                await engine.Play(item.Url);
                if (token == playToken) { engine.Volume(volume.Value); Save(); }
            }
            catch
            {
                if (token == playToken) status.Text = item.Kind == "local" ?
                    "A fájl nem játszható le. Ellenőrizd a meghajtót, a hálózati megosztást és a fájl formátumát." :
                    "A lejátszás nem indul. Ellenőrizd a kapcsolatot.";
            }
        }
        async Task Channel(int delta)
        {
            if (current == null || current.Kind != "live" || engine.Changing) return;
            var all = library.ContainsKey("live") ? library["live"] : new List<Item>();
            // Steps through the visible list on the live view if it shows live items, otherwise
            // through the whole live library.
            var list = kind == "live" && visible.Any(x => x.Kind == "live") ? visible : all;
            int idx = list.FindIndex(x => x.Key == current.Key);
            if (list.Count == 0) return;
            // Wraps both ways: with 10 channels, index 0 and delta -1 gives 9; a channel not found
            // (index -1) with delta +1 gives 0.
            var chosen = list[(idx + delta + list.Count) % list.Count];
            await Play(chosen, null, false);
            var pos = visible.FindIndex(x => x.Key == chosen.Key);
            if (kind == "live" && pos >= 0) channels.SelectedIndex = pos;
        }
        async void RefreshLicense()
        {
            // licenseRefreshing keeps refreshes from overlapping.
            if (licenseRefreshing || closing) return;
            licenseRefreshing = true;
            lastLicenseRefresh = DateTime.Now;
            await license.Refresh();
            if (!closing) UpdateLicenseFooter();
            licenseRefreshing = false;
        }
    }
}
