using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MelmeVex
{
    public static class EpisodeCountdownClock
    {
        public const long Duration = 10000;
        /// <summary>
        /// Whole seconds left of the ten-second offer, rounded up: 9001 ms elapsed still shows 1.
        /// </summary>
        public static int Remaining(long elapsed) { return (int)((Math.Max(0L, Duration - elapsed) + 999) / 1000); }
    }

    /// <summary>
    /// Lists a series' episodes and preselects the last watched one, or the first.
    /// </summary>
    public sealed class EpisodePicker : Form
    {
        readonly ListBox list = new ListBox();
        public Item SelectedEpisode { get { return list.SelectedItem as Item; } }
        public EpisodePicker(string series, List<Item> episodes, string lastEpisodeId, Color background, Color card, Color accent)
        {
            Text = series + " · Epizódok"; Size = new Size(620, 520); StartPosition = FormStartPosition.CenterParent;
            BackColor = background; ForeColor = Color.White; Font = new Font("Segoe UI", 12); ShowInTaskbar = false; MinimizeBox = false;
            list.Dock = DockStyle.Fill; list.BackColor = card; list.ForeColor = Color.White; list.BorderStyle = BorderStyle.None; list.IntegralHeight = false; list.FormattingEnabled = true;
            list.Format += (s, e) => { var item = (Item)e.ListItem; e.Value = "S" + item.Season.ToString("00") + "E" + item.Episode.ToString("00") + "   " + item.Name; };
            foreach (var episode in episodes) list.Items.Add(episode);
            int last = episodes.FindIndex(x => x.Id == lastEpisodeId);
            if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, last);
            var play = new SoftButton(() => accent, () => card) { Text = "▶ Lejátszás", Dock = DockStyle.Bottom, Height = 46, Primary = true };
            play.Click += (s, e) => Accept();
            list.DoubleClick += (s, e) => Accept();
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; Accept(); } };
            var cancel = new Button { DialogResult = DialogResult.Cancel, Visible = false };
            Controls.Add(list); Controls.Add(play); Controls.Add(cancel); CancelButton = cancel;
        }
        void Accept() { if (SelectedEpisode != null) DialogResult = DialogResult.OK; }
        public void AcceptFirstForTest() { list.SelectedIndex = 0; Accept(); }
    }
}
