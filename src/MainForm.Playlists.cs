/*
 * Handles startup, shutdown and playlist loading around a shared Engine and Provider. Startup
 * creates the engine and, if a saved address exists, logs in and opens the live catalogue. Import
 * and ImportFile build a candidate Provider and replace the current one only once its login and
 * live list succeed. Switch and RefreshLists fill the per-kind library cache, and the loading flag
 * keeps these loaders from overlapping. Closing cancels the shared lifetime token before the
 * engine and provider are disposed.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.IO; using System.Linq; using System.Net.Http; using System.Net.Http.Headers; using System.Threading; using System.IO.Compression; using System.Threading.Tasks; using System.Windows.Forms;
namespace MelmeVex{
public sealed partial class MainForm:Form{
/// <summary>
/// Any failure in engine creation, login or the first switch ends in the single catch below, so the
/// form still opens with only a status message.
/// </summary>
private async void Startup()
{
try
{
this.engine = new Engine(this.video.Handle);
UiLanguage.Apply(this);this.timer.Start();if(!this.testing)this.RefreshLicense();
if(this.saved.Address.Length>0)
{
    // Login must finish before Switch, because Switch loads the catalogue through the same
    // provider.
    this.provider=new Provider(this.saved);await this.provider.Login(this.lifetime.Token);await this.Switch("live");
}
}
catch { this.status.Text="Nem sikerült az indítás. Ellenőrizd a csomagot vagy add hozzá újra a listát."; }
}

private async void MainFormClosing(object sender,FormClosingEventArgs e)
{
if(this.closing)return;
// The first close is cancelled so the asynchronous teardown can finish; cancelling the lifetime
// token stops pending logins and loads.
e.Cancel=true;this.closing=true;this.CancelNextEpisode();this.timer.Stop();this.SaveMark();this.Save();this.lifetime.Cancel();if(this.epgCancel!=null)this.epgCancel.Cancel();
// FullClosing is detached first so closing the full window does not run its handler during
// shutdown.
if(this.fullWindow!=null) { this.fullWindow.FormClosing-=this.FullClosing; this.fullWindow.Close(); }
this.Enabled=false;
// Dispose runs off the UI thread so the window stays responsive while the engine shuts down; the
// form is disabled first so no input reaches a half-torn-down player.
if(this.engine!=null)await Task.Run(()=>this.engine.Dispose());
// Switch checks the engine for null before stopping it.
this.engine=null;
if(this.provider!=null)this.provider.Dispose();
this.artworkHttp.Dispose();
// Mono ignores Close on a disabled form; the engine is gone, so input can be let in again.
this.Enabled=true;
this.Close();
}

private async Task Import()
{
// The shared loading flag blocks a second load while one is running.
if(this.loading)return;
using(Form dialog=new Form{Text="Lejátszási lista hozzáadása",Size=new Size(560,330),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,BackColor=this.Background,ForeColor=Color.White})
{
TableLayoutPanel p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=7};dialog.Controls.Add(p);TextBox address=new TextBox{Dock=DockStyle.Fill,Text=this.saved.Address};TextBox user=new TextBox{Dock=DockStyle.Fill,Text=this.saved.User};TextBox password=new TextBox{Dock=DockStyle.Fill,Text=this.saved.Password,UseSystemPasswordChar=true};
p.Controls.Add(new Label{Text="M3U-cím vagy Xtream szervercím",AutoSize=true});p.Controls.Add(address);
p.Controls.Add(new Label{Text="Xtream felhasználónév (M3U-hoz üres)",AutoSize=true});p.Controls.Add(user);
p.Controls.Add(new Label{Text="Jelszó",AutoSize=true});p.Controls.Add(password);Button load=this.Button("Betöltés",()=>dialog.DialogResult=DialogResult.OK);p.Controls.Add(load);dialog.AcceptButton=load;
if(dialog.ShowDialog(this)!=DialogResult.OK)return;
try
{
    this.loading=true;this.status.Text="Kapcsolódás…";
    // The current provider stays in use until the candidate has logged in and loaded its live
    // list.
    Saved next=Provider.FromAddress(address.Text,user.Text,password.Text);Provider source=new Provider(next);
    try { await source.Login(this.lifetime.Token);List<Item> list=await source.Load("live",this.lifetime.Token);
        // The old provider is disposed only after the new one works; the library is cleared
        // because cached catalogues came from the old source, while history and favorites move to
        // the new settings.
        if(this.provider!=null) this.provider.Dispose();this.provider=source;this.saved.Address=next.Address;this.saved.RemoteText="";this.saved.User=next.User;this.saved.Password=next.Password;this.saved.Xtream=next.Xtream;this.saved.Epg=next.Epg;this.provider.Settings.History=this.saved.History;this.provider.Settings.Favorites=this.saved.Favorites;this.library.Clear();this.Store("live",list);this.Save();this.kind="live";this.group="Összes";this.BuildCategories("");this.Filter();this.status.Text="Lista betöltve • "+list.Count+" elem";
        this.heading.Text="Élő TV";this.ActivateNavigation();
    }
    catch { source.Dispose();throw; }
}
catch { this.status.Text="A lista nem tölthető be. Ellenőrizd a címet és a bejelentkezést."; }
finally { this.loading=false; }
}
}

private async Task ImportFile()
{
if(this.loading)return;
using(var dialog=new OpenFileDialog{Filter="M3U playlist|*.m3u;*.m3u8",Title="M3U-fájl / pendrive"})
{
if(dialog.ShowDialog(this)!=DialogResult.OK)return;
try
{
    this.loading=true;
    // The same replace-on-success pattern as Import, with the candidate built from a local M3U
    // file.
    Saved next=Provider.FromM3uFile(dialog.FileName);Provider source=new Provider(next);
    try { await source.Login(this.lifetime.Token);List<Item> list=await source.Load("live",this.lifetime.Token);
        if(this.provider!=null) this.provider.Dispose();this.provider=source;this.saved.Address=next.Address;this.saved.RemoteText="";this.saved.User=next.User;this.saved.Password=next.Password;this.saved.Xtream=next.Xtream;this.saved.Epg=next.Epg;this.library.Clear();this.kind="live";this.group="Összes";this.Store("live",list);this.Save();this.BuildCategories("");this.Filter();
        this.heading.Text="Élő TV";this.ActivateNavigation();
    }
    catch { source.Dispose();throw; }
}
catch { this.status.Text="A fájl nem tölthető be. Ellenőrizd az M3U-t és a kapcsolatot."; }
finally { this.loading=false; }
}
}

private async Task Switch(string target)
{
if(this.loading)return;
// Playback, selection and detail panels are reset only when the kind actually changes; reselecting
// the same kind just clears filters and the page.
if(target!=this.kind)
{
    this.SaveMark();this.current=null;this.detail=null;this.playToken++;this.paused=true;
    if(this.engine!=null)await this.engine.Stop();
    this.posterGeneration++;this.poster.Visible=false;this.now.Text="Válassz műsort";this.details.Text="";this.schedule.Clear();this.epg.Items.Clear();this.synopsis.Clear();
}
this.kind=target;
this.group="Összes";this.search.Text="";this.page=0;this.heading.Text=this.kind=="movie"?"Filmek":this.kind=="series"?"Sorozatok":this.kind=="local"?"Médialejátszó":"Élő TV";
this.ActivateNavigation();
// The library caches one list per kind; "local" is never fetched from the provider, and a cached
// kind is not downloaded again.
if(this.kind!="local"&&this.provider!=null&&!this.library.ContainsKey(this.kind))
{
    try { this.loading=true;this.status.Text="Katalógus betöltése…";this.Store(this.kind,await this.provider.Load(this.kind,this.lifetime.Token)); }
    catch { this.status.Text="A katalógus nem tölthető be. Próbáld újra a frissítést."; }
    finally { this.loading=false; }
}
if(this.localTools!=null)this.localTools.Visible=this.kind=="local";this.BuildCategories("");this.Filter();
this.epg.Visible=this.kind=="live";this.synopsis.Visible=this.kind!="live";
// For non-live kinds, the first visible item is opened in the detail pane.
if(this.kind!="live"&&this.visible.Count>0)this.ShowDetail(this.visible[0]);
}

private async Task RefreshLists()
{
// The local view is reopened; without a provider, the refresh opens the import dialog instead.
if(this.kind=="local")await this.OpenLocal(false);else if(this.provider==null)await this.Import();else if(!this.loading)
{
    // Every cached kind plus the current one and "live", without "local" or duplicates; cached
    // {live, movie} with kind "series" gives live, movie, series.
    try { this.loading=true;this.status.Text="Listák frissítése…";string[] lists=this.library.Keys.Concat(new[]{this.kind,"live"}).Where(x=>x!="local").Distinct().ToArray();
        foreach(string id in lists)
        {
            // For a non-Xtream source the loop stops after refreshing the first entry.
            this.Store(id,await this.provider.Load(id,this.lifetime.Token));if(!this.saved.Xtream)break;
        }
        this.BuildCategories("");this.Filter();this.status.Text="A listák frissültek.";
    }
    catch { this.status.Text="Frissítés sikertelen. A már betöltött lista továbbra is használható."; }
    finally { this.loading=false; }
}
}
}
}
