/*
 * Wires catalog tiles to focus, paint and selection handlers, and loads tile and poster artwork,
 * item metadata and programme guide data in the background. All of these share the form's
 * provider, detail and closing fields and the lifetime token. Each async result is checked against
 * that state before it touches the UI, so a reply that arrives after the provider, selected item
 * or artwork token has changed is dropped. Artwork downloads are throttled by the artworkLimit
 * semaphore, and size limits apply to both the downloaded bytes and the decoded image.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace MelmeVex {
    public sealed partial class MainForm : Form {
        private void BindTile(Item chosen, SurfacePanel tile, RoundedPictureBox picture, Label title) {
            picture.Paint += (s, e) => {
                // The kind label is drawn only while the picture has no image, so it stops showing
                // once LoadArtwork assigns a bitmap.
                if (picture.Image == null) {
                    using (var font = new Font("Segoe UI Semibold", 13f)) {
                        TextRenderer.DrawText(e.Graphics, chosen.Kind == "series" ? "SOROZAT" : chosen.Kind == "local" ? "VIDEÓ" : "FILM", font, picture.ClientRectangle, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            };
            // Enter and Leave call Invalidate so the tile's Paint handler redraws, adding or
            // removing the focus outline.
            tile.Enter += (s, e) => { tile.BackColor = Design.Blend(Card, Accent, 0.18); title.ForeColor = Color.White; tile.Invalidate(); };
            tile.Leave += (s, e) => { tile.BackColor = Card; title.ForeColor = Color.White; tile.Invalidate(); };
            tile.Paint += (s, e) => {
                if (tile.Focused) {
                    // The rectangle is inset by 1 and shrunk by 3 so the 2-pixel pen stays inside
                    // the client area.
                    using (var path = Round(new Rectangle(1, 1, tile.Width - 3, tile.Height - 3), 12)) {
                        using (var pen = new Pen(Accent, 2f)) {
                            e.Graphics.DrawPath(pen, path);
                        }
                    }
                }
            };
            Action select = async () => {
                tile.Focus();
                // Choosing a different item first saves the mark, clears current and awaits the
                // engine stop, all before ShowDetail runs for the new item.
                if (current != null && current != chosen) { SaveMark(); current = null; playToken++; paused = true; if (engine != null) await engine.Stop(); }
                detail = chosen; ShowDetail(chosen);
            };
            tile.Click += (s, e) => select();
            picture.Click += (s, e) => select();
            title.Click += (s, e) => select();
            // Double-click and Return both open the episode list, and Return is marked handled.
            tile.DoubleClick += async (s, e) => { await SelectEpisodesAsync(chosen); };
            tile.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; await SelectEpisodesAsync(chosen); } };
        }
        private async void LoadArtwork(PictureBox target, string url, int token) {
            bool acquired=false;
            try {
                // The acquired flag makes finally release the semaphore only if the wait
                // succeeded, not when the wait is cancelled.
                await artworkLimit.WaitAsync(lifetime.Token);
                acquired=true;
                // This check runs again after waiting for a slot, because the token or target may
                // have changed while queued.
                if (!ArtCurrent(target,token)||target.IsDisposed) return;
                Uri uri;
                // A relative URL is resolved against the provider's address, and the load stops if
                // either value cannot be parsed.
                if (!Uri.TryCreate(url,UriKind.Absolute,out uri)) {
                    Uri baseUri;
                    if (provider==null||!Uri.TryCreate(provider.Settings.Address,UriKind.Absolute,out baseUri)) return;
                    if (!Uri.TryCreate(baseUri,url,out uri)) return;
                }
                if (uri.Scheme!="http"&&uri.Scheme!="https") return;
                using (var cts=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    // The 10-second timeout is linked to the lifetime token, so closing the form
                    // also cancels the download.
                    cts.CancelAfter(10000);
                    using (var response=await artworkHttp.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cts.Token)) {
                        response.EnsureSuccessStatusCode();
                        using (var source=await response.Content.ReadAsStreamAsync()) {
                            using (var capped=new MemoryStream()) {
                                var buffer=new byte[16384];
                                int read;
                                // The body is read in 16 KiB chunks and the load gives up before
                                // writing past 3 MiB, for example with 3145720 bytes held and
                                // another 16384 just read.
                                while ((read=await source.ReadAsync(buffer,0,buffer.Length,cts.Token))>0) { if (capped.Length+read>3145728) return; capped.Write(buffer,0,read); }
                                capped.Position=0;
                                using (var original=Image.FromStream(capped)) {
                                    if (original.Width>8192||original.Height>8192) return;
                                    // The poster gets a 600x360 canvas and tiles get 158x220.
                                    int width=target==poster?600:158;int height=target==poster?360:220;
                                    var bitmap=new Bitmap(width,height);
                                    using (var graphics=Graphics.FromImage(bitmap)) {
                                        graphics.Clear(Color.FromArgb(24,29,42));graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                                        // The image is scaled to fit and centred. For a 1000x500
                                        // poster, scale is min(0.6, 0.72) = 0.6, giving 600x300
                                        // drawn at (0, 30).
                                        var scale=Math.Min(width/(float)original.Width,height/(float)original.Height);int w=(int)(original.Width*scale);int h=(int)(original.Height*scale);
                                        graphics.DrawImage(original,(width-w)/2,(height-h)/2,w,h);
                                    }
                                    // The old image is disposed only after the new one is
                                    // assigned, and a bitmap that is no longer current is disposed
                                    // instead of shown.
                                    if (ArtCurrent(target,token)&&!target.IsDisposed) { var oldImage=target.Image;target.Image=bitmap;if (oldImage!=null) oldImage.Dispose(); }
                                    else bitmap.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            finally { if (acquired) artworkLimit.Release(); }
        }
        async void EnsureMetadata(Item item) {
            // If Details fails, the item's key is removed from metadataLoaded, and the detail view
            // is left unchanged.
            var remembered=provider;try {await remembered.Details(item,lifetime.Token);if (closing||provider!=remembered||detail!=item) return;ShowDetail(item);}catch{metadataLoaded.Remove(item.Key);}
        }
        /// <summary>
        /// Fetches now-playing rows for queued channels one item per call, with epgRowsBusy
        /// preventing overlapping drains.
        /// </summary>
        async void DrainRowEpg() {
            if (epgRowsBusy || provider == null || closing || epgRows.Count == 0) return;
            epgRowsBusy = true;
            var item = epgRows.Dequeue();var remembered = provider;
            // Both caches are capped at 256 entries by removing the first key the dictionary
            // enumerates, and a failed fetch stores the same text as a missing programme.
            try { try { var rows = await remembered.Epg(item, lifetime.Token); if (provider == remembered && !closing) { var programme = rows.FirstOrDefault(x => x.Current); rowProgrammes[item.Key] = programme; if (rowProgrammes.Count > 256) rowProgrammes.Remove(rowProgrammes.Keys.First()); rowEpg[item.Key] = programme == null ? "Nincs aktuális műsoradat" : programme.ToString(); if (rowEpg.Count > 256) rowEpg.Remove(rowEpg.Keys.First()); channels.Invalidate(); } } catch { if (!closing && provider == remembered) rowEpg[item.Key] = "Nincs aktuális műsoradat"; } } finally { epgRowsBusy = false; }
            // Waits 150 ms and then drains again; the guard at the top ends the chain once the
            // queue is empty or the form is closing.
            if (!closing) { await Task.Delay(150); DrainRowEpg(); }
        }
        async void ShowEpg(Item item) {
            if (provider != null) {
                // Cancelling the previous load means only the most recent ShowEpg call can fill
                // the list.
                if (epgCancel != null) { epgCancel.Cancel(); epgCancel.Dispose(); } var cts = epgCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                epg.Items.Clear(); epg.Items.Add("Műsoradatok betöltése…");
                try {
                    var rows = await provider.Epg(item, cts.Token); if (cts.IsCancellationRequested || detail != item) return;
                    schedule = rows; epg.Items.Clear(); foreach (var r in rows) epg.Items.Add(r); if (rows.Count == 0) epg.Items.Add("Nincs elérhető műsoradat.");
                    // The currently airing programme is selected when present.
                    var index = rows.FindIndex(x => x.Current); if (index >= 0) epg.SelectedIndex = index;
                } catch { if (!cts.IsCancellationRequested && !closing) { epg.Items.Clear(); epg.Items.Add("Az EPG most nem érhető el."); } }
            }
        }
    }
}
