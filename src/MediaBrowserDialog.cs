/*
 * A modal WinForms dialog for picking a video from a drive or a network share path. The left list
 * holds the logical drives plus a network entry. Choosing a drive, typing a path or opening a
 * folder calls Navigate, which reads the folder on a background task through LocalMedia.Browse and
 * fills the right list. A generation counter drops results from reads that a newer navigation or
 * closing the form has superseded, and a busy flag blocks selection while a read is pending.
 * Picking a non-folder entry sets SelectedMedia and closes with OK, after which the caller reads
 * SelectedMedia, FolderVideos and DirectoryPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelmeVex;

internal sealed class MediaBrowserDialog : Form
{
    readonly ListBox roots = new();
    readonly ListBox files = new();
    readonly TextBox address = new();
    readonly Label status = new();
    readonly Button play;
    readonly Color card;
    readonly Color accent;
    /// <summary>
    /// Each Navigate call and closing the form increment this counter; a read keeps its own copy
    /// and applies its result only while the two still match.
    /// </summary>
    int generation;
    /// <summary>
    /// Set at the start of Navigate and cleared only by the finally block of the latest read;
    /// SelectEntry and the play button both check it.
    /// </summary>
    bool busy;
    public Item? SelectedMedia { get; private set; }
    /// <summary>
    /// Assigned only after a successful read, so it is null before the first one; it holds one
    /// LocalMedia.Item per non-folder entry, in list order.
    /// </summary>
    public List<Item> FolderVideos { get; private set; }
    public string? DirectoryPath { get; private set; }
    public MediaBrowserDialog(string previous, Color background, Color surface, Color highlight, bool network = false)
    {
        card = surface; accent = highlight;
        Text = "Médialejátszó · USB / HDD / hálózat"; Size = new Size(980, 680); MinimumSize = new Size(700, 460);
        StartPosition = FormStartPosition.CenterParent; BackColor = background; ForeColor = Color.White; Font = new Font("Segoe UI", 11);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        Controls.Add(layout);
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        layout.Controls.Add(bar, 0, 0); layout.SetColumnSpan(bar, 2);
        // Trimming the trailing backslash makes "D:\Movies\" yield the parent "D:\"; when no
        // non-empty parent comes back, the drive list is reloaded instead.
        var up = Button("↑", () => { if (DirectoryPath is { } d) { if (Path.GetDirectoryName(d.TrimEnd('\\')) is { Length: > 0 } parent) Navigate(parent); else ShowRoots(); } });
        bar.Controls.Add(up, 0, 0);
        address.Dock = DockStyle.Fill; address.BackColor = card; address.ForeColor = Color.White; address.Font = new Font("Segoe UI", 12); bar.Controls.Add(address, 1, 0);
        bar.Controls.Add(Button("Megnyitás", () => Navigate(address.Text)), 2, 0);
        address.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Navigate(address.Text); } };
        foreach (var list in new[] { roots, files })
        {
            list.Dock = DockStyle.Fill; list.BackColor = card; list.ForeColor = Color.White; list.BorderStyle = BorderStyle.None; list.IntegralHeight = false; list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 38;
            list.DrawItem += (sender, e) =>
            {
                // The index is checked against the item count because DrawItem can arrive with an
                // index outside the list, for example -1.
                var control = (ListBox)sender; if (e.Index < 0 || e.Index >= control.Items.Count) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                // A selected row is filled with the result of Design.Blend on card, accent and
                // 0.22; other rows use the plain card colour.
                using (var background = new SolidBrush(selected ? Design.Blend(card, accent, 0.22) : card)) e.Graphics.FillRectangle(background, e.Bounds);
                TextRenderer.DrawText(e.Graphics, control.Items[e.Index].ToString(), control.Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height), selected ? Color.White : Color.FromArgb(194, 206, 221), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
        }
        layout.Controls.Add(roots, 0, 1); layout.Controls.Add(files, 1, 1); roots.Margin = new Padding(0, 0, 12, 0);
        roots.SelectedIndexChanged += (_, _) =>
        {
            if (roots.SelectedItem is not MediaNode root)
                return;

            // The "network" path is a marker added by ShowRoots, not a real folder, so it only
            // prefills the address box and selects the text for the user to replace.
            if (root.Path == "network")
            {
                address.Text = @"\\NAS\megosztas";
                address.Focus();
                address.SelectAll();
                status.Text = "Írd be a megosztás címét, például \\\\192.168.1.10\\Filmek. A hozzáférést a Windows Intézőben engedélyezd.";
            }
            else
            {
                Navigate(root.Path);
            }
        };
        // Play is enabled only when no read is pending and the selection is a file rather than a
        // folder.
        files.SelectedIndexChanged += (_, _) => play.Enabled = !busy && files.SelectedItem is MediaNode node && !node.Folder;
        files.DoubleClick += (_, _) => SelectEntry();
        files.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Return)
            {
                e.Handled = true;
                SelectEntry();
            }
            else if (e.KeyCode is Keys.Back)
            {
                e.Handled = true;
                // Backspace reuses the up button's handler through PerformClick.
                up.PerformClick();
            }
        };
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        layout.Controls.Add(footer, 0, 2); layout.SetColumnSpan(footer, 2);
        status.Dock = DockStyle.Fill; status.ForeColor = Color.FromArgb(167, 181, 202); status.Text = "USB, HDD, csatlakoztatott hálózati meghajtó vagy \\\\szerver\\mappa.";
        footer.Controls.Add(status, 0, 0);
        play = Button("▶ Lejátszás", SelectEntry); play.Enabled = false; footer.Controls.Add(play, 1, 0);
        // This hidden button gives Escape a way to close the dialog with DialogResult.Cancel.
        var cancel = new Button { DialogResult = DialogResult.Cancel, Visible = false }; Controls.Add(cancel); CancelButton = cancel;
        // Network mode selects the last root, which ShowRoots always adds as the network entry, so
        // the address prompt appears; otherwise the previous folder is reopened.
        Shown += (_, _) => { ShowRoots(); if (network) roots.SelectedIndex = roots.Items.Count - 1; else if (!string.IsNullOrEmpty(previous)) Navigate(previous); };
        // Bumping the counter on close makes any read still running discard its result.
        FormClosed += (_, _) => generation++;
    }
    Button Button(string text, Action action)
    {
        var button = new SoftButton(() => accent, () => card) { Text = text, Dock = DockStyle.Fill, Margin = new Padding(4), Font = new Font("Segoe UI Semibold", 10) };
        button.Click += (_, _) => action(); return button;
    }
    void ShowRoots()
    {
        roots.Items.Clear();
        // Each drive string serves as both the display name and the path.
        foreach (var volume in Directory.GetLogicalDrives()) roots.Items.Add(new MediaNode { Name = volume, Path = volume, Folder = true });
        roots.Items.Add(new MediaNode { Name = "Hálózat / NAS", Path = "network", Folder = true });
    }
    /// <summary>
    /// Callers never await this method, so every exception is caught inside it; overlapping calls
    /// are resolved by the generation check rather than by cancellation.
    /// </summary>
    async void Navigate(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        int g = ++generation; busy = true; play.Enabled = false; status.Text = "Mappa olvasása… Hálózati megosztásnál ez tovább tarthat.";
        try
        {
            var full = Path.GetFullPath(path.Trim());
            // A relative path would otherwise be resolved against the current directory, so it is
            // rejected by throwing, which shows the unreachable-folder message.
            if (!Path.IsPathRooted(path.Trim())) throw new IOException();
            var items = await Task.Run(() => LocalMedia.Browse(full));
            // A result is dropped if a newer Navigate started or the form closed; in that case
            // finally also leaves busy alone for the newer call to clear.
            if (IsDisposed || g != generation) return;
            DirectoryPath = full; address.Text = full; files.BeginUpdate(); files.Items.Clear();
            foreach (var item in items) files.Items.Add(item);
            files.EndUpdate(); FolderVideos = items.Where(x => !x.Folder).Select(x => LocalMedia.Item(x.Path)).ToList();
            status.Text = items.Count == 0 ? "Nincs támogatott videó ebben a mappában." : $"{items.Count} mappa / videó · Dupla kattintás vagy ENTER: megnyitás.";
        }
        catch { if (!IsDisposed && g == generation) status.Text = "A mappa nem érhető el. Ellenőrizd az USB/HDD-t, hálózatot és a megosztás jogosultságát a Windows Intézőben."; }
        finally { if (!IsDisposed && g == generation) { busy = false; play.Enabled = (files.SelectedItem as MediaNode) is { Folder: false }; } }
    }
    /// <summary>
    /// Shared by double-click, Enter and the play button: a folder is opened in place, while a file
    /// becomes SelectedMedia and closes the dialog with OK.
    /// </summary>
    void SelectEntry()
    {
        if (busy || files.SelectedItem is not MediaNode node) return;
        if (node.Folder) { Navigate(node.Path); return; }
        SelectedMedia = LocalMedia.Item(node.Path);
        DialogResult = DialogResult.OK; Close();
    }
}
