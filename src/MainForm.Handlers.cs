/*
 * Routes the form's menu, list, button, keyboard and timer events to async form operations, mostly
 * by awaiting a single method such as Import, Play, PlayEpisode or Tick. Section maps menu labels
 * to the settings dialog, local media, or a content-kind switch. Channel-list selection records
 * the item in detail, which the episode button later reads. Keyboard handling covers Enter for
 * playback, F11 and Escape for full-screen, and Page Up and Page Down for live channel stepping.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelmeVex
{
    public sealed partial class MainForm : Form
    {
        async void Section(string target)
        {
            // Labels other than the settings and media-player ones go to Switch: "Filmek" maps to
            // "movie", "Sorozatok" to "series", and any other label to "live".
            if (target == "Beállítások")
                SettingsDialog();
            else if (target == "Médialejátszó") await OpenLocal(false);
            else await Switch(target == "Filmek" ? "movie" : target == "Sorozatok" ? "series" : "live");
        }

        async void OnImportClick(object sender, EventArgs e)
        {
            await Import();
        }

        async void OnRemoteUploadClick(object sender, EventArgs e)
        {
            await RemoteImport();
        }

        async void OnImportFileClick(object sender, EventArgs e)
        {
            await ImportFile();
        }

        async void OnReloadClick(object sender, EventArgs e)
        {
            await RefreshLists();
        }

        async void OnChannelSelected(object sender, EventArgs e)
        {
            var item = channels.SelectedItem as Item;
            if (item == null)
                return;
            detail = item;
            ShowDetail(item);
            // Selection autoplays only when a player engine exists, the item has a non-empty URL
            // and no load is in progress; otherwise only the details are shown.
            if (engine != null && item.Url.Length > 0 && !loading)
                await Play(item, null, false);
        }

        async void OnChannelDoubleClick(object sender, EventArgs e)
        {
            var item = channels.SelectedItem as Item;
            if (item == null)
                return;
            await Play(item, null, false);
            // Double-click plays without the autoplay checks and toggles full-screen only once
            // Play's task completes.
            ToggleFull();
        }

        async void OnChannelKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;
            // Marking Enter handled keeps the list control from also processing the key.
            e.Handled = true;
            var item = channels.SelectedItem as Item;
            if (item != null)
                await Play(item, null, false);
        }

        async void OnOpenLocalMediaClick(object sender, EventArgs e)
        {
            await OpenLocalMedia(false);
        }

        async void OnOpenLocalMediaAlternateClick(object sender, EventArgs e)
        {
            await OpenLocalMedia(true);
        }

        async void OnOpenDetailClick(object sender, EventArgs e)
        {
            if (detail != null)
                await SelectEpisodesAsync(detail);
        }

        async void OnPreviousEpisodeClick(object sender, EventArgs e)
        {
            // -1 and 1 step to the previous and next episode.
            await PlayEpisode(-1);
        }

        async void OnNextEpisodeClick(object sender, EventArgs e)
        {
            await PlayEpisode(1);
        }

        async void OnTimerTick(object sender, EventArgs e)
        {
            await Tick();
        }

        async void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            // Escape only leaves full-screen, while F11 toggles it both ways.
            if (e.KeyCode == Keys.Escape && fullMode)
            {
                ToggleFull();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F11)
            {
                ToggleFull();
                e.Handled = true;
                return;
            }
            // Prior and Next are Page Up and Page Down; they step one channel back or forward only
            // in full-screen on a live item.
            if (fullMode && current != null && current.Kind == "live" && (e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next))
            {
                await Channel(e.KeyCode == Keys.Prior ? -1 : 1);
                e.Handled = true;
            }
        }

        async void OnHeartbeatTick(object sender, EventArgs e)
        {
            // The licence heartbeat is skipped while testing is set.
            if (!testing)
                await license.Heartbeat(true);
        }
    }
}
