/*
 * Runs the player window's periodic housekeeping and playback supervision from one Tick, and adds
 * a scripted self-test and keyboard shortcuts. Tick throttles each job by comparing its own
 * timestamp: repaint every 5 s, web playlist sync every 30 s, license refresh and cache cleanup
 * every 60 s, saving every 10 s, CPU sampling every 2 s. It also updates the time and seek
 * controls and reconnects stalled live streams with backoff. TestPlayback picks an episode, plays
 * it, checks normal and full-screen seeking, writes screenshots and a result file beside the
 * executable, then closes the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelmeVex {
public sealed partial class MainForm : Form {
  async Task Tick(){
    if(engine==null || closing) return;
    if((DateTime.Now-lastEpgPaint).TotalSeconds>=5){lastEpgPaint=DateTime.Now;channels.Invalidate();epg.Invalidate();}
    // Network sync and update checks are skipped while the self-test runs.
    if(!testing){
      if((DateTime.UtcNow-lastWebSync).TotalSeconds>=30)SyncWebPlaylists();
      ScheduleUpdateCheck(false);
    }
    if(!testing && (DateTime.Now-lastLicenseRefresh).TotalSeconds>=60)RefreshLicense();
    // Per-row EPG caches are dropped every minute. Under low memory, epgRows, Xtream series and
    // VOD library entries, and the live tiles are also cleared.
    if((DateTime.Now-lastCleanup).TotalSeconds>=60){lastCleanup=DateTime.Now;rowEpg.Clear();rowProgrammes.Clear();channels.Invalidate();
      // ToList copies the keys first, because removing from the dictionary while enumerating it
      // would throw.
      if(SystemMemory.Low()){epgRows.Clear();if(saved.Xtream)library.Keys.Where(k=>k.Contains("|series.")||k.Contains("|vod.")).ToList().ForEach(k=>library.Remove(k));if(kind=="live")ClearTiles();}
    }
    int s=engine.State;long t=engine.Time;long len=MediaDuration;
    time.Text=current!=null&&current.Kind=="live"?"● Élő adás":Format(t)+(len>0?" / "+Format(len):"");
    // Position is scaled to 0..10000 and clamped. For example, t=30000 and len=120000 give 2500.
    if(!dragging && len>0)seek.Value=(int)Math.Max(0,Math.Min(10000,t*10000/len));
    seek.Enabled=current!=null&&current.Kind!="live"&&len>0&&engine.Seekable;
    if(fullSeek!=null){fullSeek.Enabled=seek.Enabled;if(!dragging)fullSeek.Value=seek.Value;}
    if(fullTime!=null)fullTime.Text=time.Text;
    // Nothing here runs while the engine reports it is changing media.
    if(current!=null && !engine.Changing){
      // A pending seek waits until state 3 and a known length, then is cleared so it is applied
      // only once.
      if(s==3 && pendingSeek>0 && len>0){engine.Seek(pendingSeek,len);pendingSeek=0;}
      if(s==3 && lastCrop!=saved.Zoom){engine.Crop(saved.Zoom);lastCrop=saved.Zoom;}
      // Progress means the time moved while in state 3. Retry counts reset only after more than 15
      // s of continuous progress.
      if(t!=lastTime && s==3){lastProgress=DateTime.Now;lastTime=t;if(stable==DateTime.MinValue)stable=DateTime.Now;if((DateTime.Now-stable).TotalSeconds>15)retries=0;retryAt=DateTime.MinValue;}
      else if(!paused && saved.AutoReconnect && current.Kind=="live" && ((s==7||s==PlaybackState.Ended)|| (s==3 && (DateTime.Now-lastProgress).TotalSeconds>=2) || (s<3&&(DateTime.Now-started).TotalSeconds>=15))){
        stable=DateTime.MinValue;
        // The first retry is immediate, and later ones wait 2^min(retries,5) seconds capped at 30.
        // Retries 1, 2, 3 and 4 wait 2, 4, 8 and 16 s, and 5 or more wait 30 s.
        if(retryAt==DateTime.MinValue){retryAt=DateTime.Now.AddSeconds(retries==0?0:Math.Min(30,Math.Pow(2,Math.Min(retries,5))));
        status.Text="Kapcsolat megszakadt • újracsatlakozás…";}
        // Resetting started and lastProgress gives each new attempt fresh 2 s and 15 s windows
        // before it can be judged stalled again.
        if(DateTime.Now>=retryAt){retries++;totalRetries++;retryAt=DateTime.MinValue;started=lastProgress=DateTime.Now;
          // Setting lastCrop to -1 makes the crop check above reapply the zoom crop to the reopened
          // stream.
          try{await engine.Play(current.Url);lastCrop=-1;}catch{status.Text="Újracsatlakozás sikertelen • újrapróbálom…";}}
      }
    }
    if(s==PlaybackState.Ended)await OfferNextEpisode();
    if((DateTime.Now-lastSave).TotalSeconds>=10){SaveMark();Save();lastSave=DateTime.Now;}
    if(current!=null&&current.Kind=="live"){Programme pr=schedule.FirstOrDefault(p=>DateTime.Now>=p.Start&&DateTime.Now<p.End);if(pr!=null)details.Text=pr.ToString();}
    // CPU is the processor-time delta divided by the wall-time delta and the core count. For
    // example, 400 ms over 2000 ms on 4 cores gives 5%.
    if(monitorEnabled && (DateTime.Now-lastCpuSample).TotalSeconds>=2){Process p=Process.GetCurrentProcess();
      try{TimeSpan total=p.TotalProcessorTime;cpu=Math.Max(0,(total-lastCpu).TotalMilliseconds/(DateTime.Now-lastCpuSample).TotalMilliseconds/Environment.ProcessorCount*100);lastCpu=total;lastCpuSample=DateTime.Now;monitor.Text="CPU app: "+cpu.ToString("0.0")+"% • RAM app: "+p.WorkingSet64/1048576+" MB · Állapot: "+s+" • Újracsatlakozás: "+totalRetries;}finally{p.Dispose();}
    }
  }
  private async void BtnPrevEpisode_Click(object sender,EventArgs e){ await PlayEpisode(-1); }
  private async void BtnNextEpisode_Click(object sender,EventArgs e){ await PlayEpisode(+1); }
  public async Task TestPlayback(string path)
  {
    try
    {
      Item selected = new Item { Id = "series-test", Name = "Teszt sorozat", Kind = "series" };
      var episode = new Item { Id = "episode-test", Name = "Első epizód", Kind = "episode", Season = 1, Episode = 1, Url = new Uri(path).AbsoluteUri };
      episodeQueue = new List<Item> { episode };
      Item chosen;
      using(var chooser = new EpisodePicker(selected.Name, episodeQueue, "", Background, Card, Accent))
      {
        chooser.ShowInTaskbar = false; chooser.Opacity = 0;
        // The hidden picker accepts its first entry as soon as it is shown, so ShowDialog returns
        // without user input.
        chooser.Shown += delegate { BeginInvoke(new Action(chooser.AcceptFirstForTest)); };
        if(chooser.ShowDialog(this) != DialogResult.OK) throw new Exception("Episode picker did not accept selection");
        chosen = chooser.SelectedEpisode;
      }
      if(chosen == null || chosen.Id != episode.Id) throw new Exception("Wrong episode selected");
      await Play(chosen, selected, false);
      await Task.Delay(1200);
      await Tick();
      // Tick must run after the delay so that seek.Enabled reflects the loaded length.
      if(engine.Time <= 0 || engine.Length <= 0 || !seek.Enabled) throw new Exception("Episode playback or normal seek failed");
      ToggleFull();
      await Tick();
      if(fullSeek == null || !fullSeek.Enabled || !fullSeek.Visible) throw new Exception("Full screen seek is unavailable");
      // Playback is paused so the position stays at the seek target, and 4000 of 10000 means 40%.
      engine.Pause(true);paused=true;await Task.Delay(100);fullSeek.Value=4000;SeekTo(fullSeek.Value);await Task.Delay(250);
      // With a length of 60000, the expected position is 24000, and the test fails if the time
      // differs by more than 1000.
      long expected=engine.Length*4/10;if(Math.Abs(engine.Time-expected)>1000)throw new Exception("Seeking did not move playback position");
      using(var bitmap=new Bitmap(fullWindow.Width,fullWindow.Height)){fullWindow.DrawToBitmap(bitmap,new Rectangle(Point.Empty,fullWindow.Size));
        bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"fullscreen-smoke.png"),System.Drawing.Imaging.ImageFormat.Png);}
      ExitFull();await Tick();
      Snapshot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playback-smoke.png"));
      File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playback-test.txt"), "Episode selection=PASS; playback=PASS; normal seek=PASS; full-screen seek=PASS; position="+engine.Time+"/"+engine.Length);
    }
    catch(Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playback-test.txt"), "FAIL: " + ex.Message); }
    // The form closes whether the test passed or failed, after the result file is written.
    Close();
  }

  /// <summary>
  /// PageUp and PageDown step between episodes. For live items, Up or PageUp goes to the previous
  /// channel and Down or PageDown to the next.
  /// </summary>
  protected override async void OnKeyDown(KeyEventArgs e) {
    base.OnKeyDown(e); if(e.Handled) return;
    if(e.KeyCode == Keys.Escape) { ExitFull(); e.Handled = true; return; }
    if(current != null && current.Kind == "episode" && (e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next)) { await PlayEpisode(e.KeyCode == Keys.Prior ? -1 : 1); e.Handled = true; return; }
    if(current != null && current.Kind == "live" && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next)) { await Channel(e.KeyCode == Keys.Up || e.KeyCode == Keys.Prior ? -1 : 1); e.Handled = true; }
  }
}
}
