/*
 * Handles opening local media folders, importing a remote playlist, and two self-tests that play a
 * local file and write PASS or FAIL text files beside the executable. The shared loading flag
 * keeps local opening and remote import from starting while an import is running, and ImportRemote
 * also backs off once closing is set. A remote import builds and checks a new Provider first, and
 * only then swaps it in and copies its credentials into saved, so a failed import leaves the
 * previous list and provider in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MelmeVex
{
 public sealed partial class MainForm:Form
 {
  /// <summary>
  /// ToString joins Name and Count with three spaces, so Name "News" and Count 12 give "News   12".
  /// </summary>
  class Category
  {
   public string Name;
   public int Count;
   public override string ToString()
   {
    return Name+"   "+Count;
   }
  }
  /// <summary>
  /// Eight colours, the same count as Themes.
  /// </summary>
  static readonly Color[] Accents=new Color[]{
   Color.FromArgb(196,181,253),
   Color.FromArgb(176,205,184),
   Color.FromArgb(239,180,196),
   Color.FromArgb(248,199,163),
   Color.FromArgb(172,207,239),
   Color.FromArgb(166,223,207),
   Color.FromArgb(225,209,171),
   Color.FromArgb(214,181,225)
  };
  static readonly string[]Themes=new string[]{"Levendula","Zsálya","Púderrózsa","Barack","Égkék","Menta","Homok","Orgona"};
  /// <summary>
  /// The kind is switched to local before the dialog opens, and nothing changes if the dialog is
  /// cancelled.
  /// </summary>
  async Task OpenLocal(bool network)
  {
   if(loading)
    return;
   if(kind!="local")
    await Switch("local");
   using(MediaBrowserDialog d=new MediaBrowserDialog(saved.MediaDirectory,Background,Card,Accent,network))
   {
    if(d.ShowDialog(this)==DialogResult.OK)
    {
     // On OK the folder's videos replace the local list, and group, search and page are reset so
     // the new list is shown unfiltered from its first page.
     library["local"]=d.FolderVideos;
     saved.MediaDirectory=d.DirectoryPath;
     group="Összes";
     search.Text="";
     page=0;
     BuildCategories("");
     Filter();
     ShowDetail(d.SelectedMedia);
     Save();
     await Play(d.SelectedMedia,null,false);
    }
   }
  }
  /// <summary>
  /// remoteDialog stays true only while the dialog is open; finally clears it on both success and
  /// failure.
  /// </summary>
  async Task RemoteImport()
  {
   if(loading)
    return;
   remoteDialog=true;
   try
   {
    using(RemoteUploadDialog d=new RemoteUploadDialog(license.Code))
     if(d.ShowDialog(this)==DialogResult.OK)
      await ImportRemote(d.Payload);
   }
   catch
   {
   }
   finally
   {
    remoteDialog=false;
   }
  }
  /// <summary>
  /// The candidate provider must log in and return a non-empty live list before any current state
  /// is touched.
  /// </summary>
  async Task ImportRemote(Dictionary<string,object>payload,long?revision=null)
  {
   if(loading||closing)
    return;
   loading=true;
   Provider nextProvider=null;
   string nextEpg=null;
   try
   {
    Saved next=RemoteTransport.Source(payload,out nextEpg);
    nextProvider=new Provider(next);
    await nextProvider.Login(lifetime.Token);
    List<Item>items=await nextProvider.Load("live",lifetime.Token);
    if(items.Count==0)
     throw new IOException("Empty playlist");
    // Closing is checked again after each await, because the form can start closing while a
    // network call is pending.
    if(closing)
     return;
    SaveMark();
    if(engine!=null)
     await engine.Stop();
    if(closing)
     return;
    // committed is a deep copy made by a JSON round trip, so if Storage.Write throws, saved still
    // holds its old values.
    Saved committed=Json.Parse<Saved>(Json.Stringify(saved));
    committed.Address=next.Address;
    committed.User=next.User;
    committed.Password=next.Password;
    committed.Xtream=next.Xtream;
    committed.Epg=next.Epg;
    committed.RemoteText=next.RemoteText;
    if(revision!=null)
    {
     committed.WebRevision=revision.Value;
     committed.WebAck=revision.Value;
    }
    // While testing, the settings are not written to disk.
    if(!testing)
     Storage.Write(committed);
    current=null;
    playToken++;
    Provider previous=provider;
    provider=nextProvider;
    // nextProvider is set to null so that finally does not dispose the provider that is now in
    // use.
    nextProvider=null;
    saved.Address=committed.Address;
    saved.User=committed.User;
    saved.Password=committed.Password;
    saved.Xtream=committed.Xtream;
    saved.Epg=committed.Epg;
    saved.RemoteText=committed.RemoteText;
    saved.WebRevision=committed.WebRevision;
    saved.WebAck=committed.WebAck;
    if(previous!=null)
     previous.Dispose();
    // Every cached list is dropped, including the local one, before the imported items are stored
    // under live.
    library.Clear();
    kind="live";
    heading.Text="Élő TV";
    ActivateNavigation();
    group="Összes";
    Store("live",items);
    BuildCategories("");
    Filter();
    status.Text="Távoli lista betöltve • "+items.Count+" elem";
   }
   catch
   {
    status.Text="A távoli lista nem tölthető be; a korábbi lista megmaradt.";
    // A failed import still acknowledges its revision.
    if(revision!=null)
     AckWebRevision(revision.Value);
    // Rethrown so callers see the failure. RemoteImport and SyncWebPlaylists swallow it; the status
    // bar already shows the message.
    throw;
   }
   finally
   {
    if(nextProvider!=null)
     nextProvider.Dispose();
    loading=false;
   }
  }
  public async Task IdleSmoke(string path)
  {
   string result=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"idle-smoke.txt");
   try
   {
    Item item=LocalMedia.Item(path);
    await Play(item,null,false);
    await Task.Delay(2400);
    if(engine==null||engine.Time<=0||engine.Length<=0)
     throw new Exception("Local decoder did not start");
    saved.IdleHours=4;
    // 14,400,000 ms is 4 hours and 300,000 ms is 5 minutes, so the last input lands 5 minutes
    // short of the 4-hour limit and the countdown should read 05:00.
    lastInput=idleClock.ElapsedMilliseconds-14400000+300000;
    IdleTick();
    if(idlePrompt==null||!idleCountdown.Text.Contains("05:00"))
     throw new Exception("Countdown not visible");
    using(Bitmap image=new Bitmap(idlePrompt.Width,idlePrompt.Height))
    {
     idlePrompt.DrawToBitmap(image,new Rectangle(Point.Empty,idlePrompt.Size));
     image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"idle-countdown.png"));
    }
    ResetIdle();
    if(idlePrompt!=null)
     throw new Exception("Continue did not close warning");
    saved.IdleHours=0;
    // With IdleHours at 0, even a far-past last input must not close the form.
    lastInput=-999999999;
    IdleTick();
    if(closing)
     throw new Exception("Unlimited expired");
    saved.IdleHours=4;
    // The last input lands exactly 4 hours ago, so the next IdleTick should close the form; the
    // FormClosed handler is attached first so it can write the result.
    lastInput=idleClock.ElapsedMilliseconds-14400000;
    FormClosed+=delegate(object s,FormClosedEventArgs e){File.WriteAllText(result,engine==null&&saved.History.ContainsKey(item.Key)?"PASS: real video decoder started; 05:00 warning; continue; unlimited; history saved; decoder disposed; app closed.":"FAIL: shutdown/history incomplete");};
    IdleTick();
   }
   catch(Exception ex)
   {
    File.WriteAllText(result,"FAIL: "+ex.Message);
    Close();
   }
  }
  public async Task RunLocalMediaTest(string path)
  {
   try
   {
    // expectedLive is kept to check that local playback leaves the saved IPTV address unchanged.
    string expectedLive=saved.Address;
    await Switch("local");
    List<MediaNode> tree=LocalMedia.Browse(Path.GetDirectoryName(path));
    library["local"]=tree.Where(x=>!x.Folder).Select(x=>LocalMedia.Item(x.Path)).ToList();
    BuildCategories("");
    Filter();
    Item item=LocalMedia.Item(path);
    ShowDetail(item);
    await Play(item,null,false);
    await Task.Delay(1500);
    await Tick();
    if(engine.Time<=0||engine.Length<=0||!seek.Enabled||kind!="local"||saved.Address!=expectedLive)
     throw new Exception("Local playback / seek / source isolation failed");
    engine.Pause(true);
    paused=true;
    // The check below expects SeekTo(5000) to land at half the length, within 1,200 ms.
    SeekTo(5000);
    await Task.Delay(250);
    if(Math.Abs(engine.Time-engine.Length/2)>1200)
     throw new Exception("Local seek failed");
    SaveMark();
    if(!saved.History.ContainsKey(item.Key))
     throw new Exception("Local resume missing");
    Snapshot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"local-media-smoke.png"));
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"local-media-test.txt"),"PASS: folder browse; local video playback; seeking; history; IPTV source preserved. "+engine.Dimensions);
   }
   catch(Exception ex)
   {
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"local-media-test.txt"),"FAIL: "+ex.Message);
   }
   // Close runs after both PASS and FAIL.
   Close();
  }
 }
}
