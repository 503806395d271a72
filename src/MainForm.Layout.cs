/*
 * Builds the main window's whole control tree in the constructor and connects its events to
 * methods kept elsewhere in this partial class. The constructor first gives every field a value,
 * then sets the palette, the saved monitor flag and the UI language. After that it lays out a
 * three-row grid. The top row holds the brand, the section heading and the import actions. The
 * middle row holds the navigation menu, the category list, the catalogue and the player. The
 * bottom row is a footer for status, resource monitor, licence and website link. Handlers share
 * state through fields such as page, group, visible, engine, paused and dragging. Playback polling
 * and startup begin only once the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Http;
using System.Web.Script.Serialization;
namespace MelmeVex {
    public sealed partial class MainForm:Form{
        public MainForm(Saved state,bool test=false){
            // Every field is created here, before any control is wired, because the handlers
            // attached below read these collections and timestamps.
            licenseFooter=new Label();lastLicenseRefresh=DateTime.MinValue;lifetime=new CancellationTokenSource();
            library=new Dictionary<string,List<Item>>();visible=new List<Item>();categories=new ListBox();channels=new ListBox();epg=new ListBox();tiles=new FlowLayoutPanel();video=new Panel();playerHost=new SurfacePanel();catalogue=new Panel();
            status=new Label();now=new Label();heading=new Label();details=new Label();time=new Label();poster=new RoundedPictureBox();synopsis=new TextBox();metadataLoaded=new HashSet<string>();episodeButtons=new List<Button>();search=new TextBox();order=new ComboBox();timer=new System.Windows.Forms.Timer();
            // The semaphore starts with four free slots, so at most four holders can be inside the
            // artwork section at once.
            artworkLimit=new SemaphoreSlim(4);artworkHttp=new HttpClient();rowProgrammes=new Dictionary<string,Programme>();lastEpgPaint=DateTime.MinValue;rowEpg=new Dictionary<string,string>();epgRows=new Queue<Item>();lastCleanup=DateTime.MinValue;
            // Starts in the live section with the group "Összes". The last-time and last-crop
            // markers begin at -1, and the retry timestamp starts at DateTime.MinValue, which is
            // earlier than any real clock reading.
            kind="live";group="Összes";episodeQueue=new List<Item>();lastTime=-1;lastProgress=DateTime.Now;lastSave=DateTime.Now;retryAt=DateTime.MinValue;lastCrop=-1;schedule=new List<Programme>();monitor=new Label();lastCpuSample=DateTime.Now;lastCpu=TimeSpan.Zero;
            Background=Color.FromArgb(13,17,27);Card=Color.FromArgb(23,30,43);navigationButtons=new Dictionary<string,SoftButton>();endedEpisodeToken=-1;
            testing=test;saved=state;
            // The sliders get a delegate rather than a colour, so each call reads Accent afresh
            // instead of keeping the value from construction.
            seek=new SoftTrackBar(()=>Accent);volume=new SoftTrackBar(()=>Accent);
            // Runs before any control copies Accent; Color is a struct, so the link and status
            // colours set later keep whatever value Accent has at that moment.
            ApplyPalette();
            monitorEnabled=saved.Monitor;
            UiLanguage.Load(saved.Language);
            // The start size is clamped to the primary screen's working area, but MinimumSize
            // wins. For example, on a 1280×680 work area the request is 1280×680, and the height
            // is raised to 700. KeyPreview lets OnFormKeyDown see keys before the focused control
            // does.
            Text="MelmeVex "+AppVersion.Current+" • Windows";AutoScaleMode=AutoScaleMode.Dpi;MinimumSize=new Size(1180,700);int startWidth=Math.Min(1480,Screen.PrimaryScreen.WorkingArea.Width);Size=new Size(startWidth,Math.Min(920,Screen.PrimaryScreen.WorkingArea.Height));StartPosition=FormStartPosition.CenterScreen;BackColor=Background;ForeColor=Color.White;Font=new Font("Segoe UI",11);KeyPreview=true;InitializeIdle();
            // A custom icon is used only when the file sits beside the executable; otherwise the
            // default form icon stays.
            if(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"vibe.ico")))Icon=new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"vibe.ico"));
            // Root rows: 82 px header, the body takes the rest, and a 64 px footer.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(22,12,22,10)};root.RowStyles.Add(new RowStyle(SizeType.Absolute,82));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));Controls.Add(root);
            // Header columns: 218 px brand, a flexible heading, and 500 px for the action buttons.
            var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};top.RowStyles.Add(new RowStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,218));top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,500));root.Controls.Add(top,0,0);
            // WinForms docks the last-added control first, so the logo takes its 38 px on the left
            // before the Fill wordmark gets what remains. Reversing the two Add calls would let
            // the wordmark cover the logo.
            var brand=new Panel{Dock=DockStyle.Fill};var logo=new PictureBox{Width=38,Dock=DockStyle.Left,SizeMode=PictureBoxSizeMode.Zoom};var logoPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"vibe.png");if(File.Exists(logoPath))logo.Image=Image.FromFile(logoPath);var wordmark=new Label{Text="MELMEVEX",Font=new Font("Segoe UI Semibold",14),ForeColor=Color.White,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};brand.Controls.Add(wordmark);brand.Controls.Add(logo);top.Controls.Add(brand,0,0);
            heading.Text="Élő TV";heading.Font=new Font("Segoe UI Semibold",23);heading.Dock=DockStyle.Fill;heading.TextAlign=ContentAlignment.MiddleLeft;top.Controls.Add(heading,1,0);
            // In a right-to-left flow the first button added sits rightmost. "Lista hozzáadása"
            // therefore ends up at the far right and the fixed 44×40 refresh button at the left.
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};actions.Controls.Add(Button("Lista hozzáadása",async()=>await Import()));actions.Controls.Add(Button("QR-kód",async()=>await RemoteImport()));actions.Controls.Add(Button("Fájl",async()=>await ImportFile()));var refresh=Button("↻",async()=>await RefreshLists());refresh.AutoSize=false;refresh.Size=new Size(44,40);actions.Controls.Add(refresh);top.Controls.Add(actions,2,0);
            // Body columns: 164 px menu, 224 px categories, and the rest for catalogue and player.
            var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,164));body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,224));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.Controls.Add(body,0,1);
            var menu=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,8,0,0)};
            // Each closure captures its own loop variable, so every button calls Section with its
            // own label. Only "Élő TV" starts active, which matches the heading text. The buttons
            // are kept by label in navigationButtons, while the licence button stays outside that
            // dictionary.
            foreach(var item in new[]{"Élő TV","Filmek","Sorozatok","Médialejátszó","Beállítások"}){var nav=(SoftButton)Button(item,()=>Section(item));nav.AutoSize=false;nav.Size=new Size(148,62);nav.NavSymbol=item;if(item=="Médialejátszó")nav.Font=new Font("Segoe UI Semibold",9);nav.Active=item=="Élő TV";navigationButtons[item]=nav;new ToolTip().SetToolTip(nav,item);menu.Controls.Add(nav);}var licenseMenu=Button("Licenc",()=>LicenseWindow());licenseMenu.AutoSize=false;licenseMenu.Size=new Size(148,48);licenseMenu.Padding=new Padding(2);menu.Controls.Add(licenseMenu);body.Controls.Add(menu,0,0);
            // Ignores a null selection, for example while the list is being rebuilt; otherwise it
            // switches group and restarts at page 0 before refiltering.
            StyleList(categories);categories.Dock=DockStyle.Fill;categories.SelectedIndexChanged+=(s,e)=>{if(categories.SelectedItem==null)return;group=((Category)categories.SelectedItem).Name;page=0;Filter();};
            var categoryPanel=new SurfacePanel{Dock=DockStyle.Fill,Padding=new Padding(12,18,12,14),BackColor=Card,Margin=new Padding(0,0,6,0)};var categorySearch=new TextBox{Dock=DockStyle.Top,BackColor=Card,ForeColor=Color.White,BorderStyle=BorderStyle.None};var categoryLabel=new Label{Dock=DockStyle.Top,Height=34,Text="KATEGÓRIÁK",ForeColor=Color.FromArgb(156,171,193),Font=new Font("Segoe UI Semibold",9)};
            // Controls are added in the order Fill list, Top search, Top label, so the label docks
            // topmost, the search box sits under it and the list fills the rest. Each keystroke
            // rebuilds the category list from the typed text.
            categorySearch.TextChanged+=(s,e)=>BuildCategories(categorySearch.Text);categoryPanel.Controls.Add(categories);categoryPanel.Controls.Add(categorySearch);categoryPanel.Controls.Add(categoryLabel);body.Controls.Add(categoryPanel,1,0);
            // Catalogue and player share the remaining width 43 to 57.
            var right=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,43));right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,57));body.Controls.Add(right,2,0);
            catalogue.Dock=DockStyle.Fill;catalogue.Padding=new Padding(12,0,12,0);right.Controls.Add(catalogue,0,0);
            // Both search and sort go back to page 0 before filtering, so a narrowed result never
            // opens on a page past its end. The sort index is set before its handler is attached,
            // so building the form triggers no Filter call.
            var controls=new TableLayoutPanel{Dock=DockStyle.Top,Height=78,ColumnCount=2};controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));search.Dock=DockStyle.Fill;new ToolTip().SetToolTip(search,"Csatorna, film vagy sorozat keresése");search.BorderStyle=BorderStyle.None;search.Font=new Font("Segoe UI",12);search.BackColor=Card;search.ForeColor=Color.White;search.TextChanged+=(s,e)=>{page=0;Filter();};var searchBox=new Panel{Dock=DockStyle.Fill,Padding=new Padding(3,0,3,8)};var searchLabel=new Label{Text="KERESÉS",Dock=DockStyle.Top,Height=30,ForeColor=Color.FromArgb(156,171,193),Font=new Font("Segoe UI Semibold",9)};search.Dock=DockStyle.Top;searchBox.Controls.Add(search);searchBox.Controls.Add(searchLabel);controls.Controls.Add(searchBox,0,0);order.Dock=DockStyle.Bottom;order.BackColor=Card;order.ForeColor=Color.White;order.DropDownStyle=ComboBoxStyle.DropDownList;order.Items.AddRange(new object[]{"Legfrissebb","Név szerint"});order.SelectedIndex=0;order.SelectedIndexChanged+=(s,e)=>{page=0;Filter();};controls.Controls.Add(order,1,0);
            // Previous never goes below 0. Next advances only if the following page would start
            // inside the list: with 20 per page and 45 items, page 1 can move to 2 since 40 < 45,
            // but page 2 stays since 60 ≥ 45. Both buttons redraw even when the page is unchanged.
            var pager=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44};previousPage=Button("‹ Előző",()=>{page=Math.Max(0,page-1);RenderTiles();});nextPage=Button("Következő ›",()=>{if((page+1)*TilesPerPage<visible.Count)page++;RenderTiles();});pager.Controls.Add(previousPage);pager.Controls.Add(nextPage);
            // Selecting a channel shows its details and starts it (OnChannelSelected); a double-click
            // also opens full screen, and Enter starts it.
            tiles.Dock=DockStyle.Fill;tiles.AutoScroll=true;tiles.Padding=new Padding(4);StyleList(channels);channels.Dock=DockStyle.Fill;channels.SelectedIndexChanged+=OnChannelSelected;channels.DoubleClick+=OnChannelDoubleClick;channels.KeyDown+=OnChannelKeyDown;channels.DisplayMember="Name";catalogue.Controls.Add(tiles);catalogue.Controls.Add(channels);catalogue.Controls.Add(pager);catalogue.Controls.Add(controls);
            // Hidden tool row for opening local media: false picks USB/HDD and true picks network.
            // Being added after controls, it docks above the search row.
            localTools=new Panel{Dock=DockStyle.Top,Height=54,Visible=false};var localButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};localButtons.Controls.Add(Button("USB / HDD",async()=>await OpenLocal(false)));localButtons.Controls.Add(Button("Hálózat",async()=>await OpenLocal(true)));localTools.Controls.Add(localButtons);catalogue.Controls.Add(localTools);
            playerHost.Dock=DockStyle.Fill;playerHost.Padding=new Padding(16);playerHost.BackColor=Card;right.Controls.Add(playerHost,1,0);
            // Player rows: 56% video, 48 px title, 40 px details, 44% guide or synopsis, and a 144
            // px transport block.
            var inner=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,ColumnCount=1,BackColor=Card};inner.RowStyles.Add(new RowStyle(SizeType.Percent,56));inner.RowStyles.Add(new RowStyle(SizeType.Absolute,48));inner.RowStyles.Add(new RowStyle(SizeType.Absolute,40));inner.RowStyles.Add(new RowStyle(SizeType.Percent,44));inner.RowStyles.Add(new RowStyle(SizeType.Absolute,144));
            playerHost.Controls.Add(inner);
            // With no poster image, the placeholder wordmark is drawn in the accent colour, with a
            // font that each paint disposes.
            video.Dock=DockStyle.Fill;video.BackColor=Color.Black;video.DoubleClick+=(s,e)=>ToggleFull();poster.Dock=DockStyle.Fill;poster.SizeMode=PictureBoxSizeMode.Zoom;poster.BackColor=Card;poster.Visible=false;poster.Paint+=(s,e)=>{if(poster.Image==null)using(var font=new Font("Segoe UI Semibold",22))TextRenderer.DrawText(e.Graphics,"MELMEVEX",font,poster.ClientRectangle,Accent,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);};video.Controls.Add(poster);inner.Controls.Add(video,0,0);now.Dock=DockStyle.Fill;now.Font=new Font("Segoe UI Semibold",17);now.Text="Válassz műsort";now.TextAlign=ContentAlignment.MiddleLeft;inner.Controls.Add(now,0,1);details.Dock=DockStyle.Fill;details.ForeColor=Color.FromArgb(156,171,193);details.AutoEllipsis=true;inner.Controls.Add(details,0,2);StyleList(epg);epg.Dock=DockStyle.Fill;epg.DoubleClick+=(s,e)=>{if(epg.SelectedItem is Programme p)MessageBox.Show(this,p.Description,p.Title);};var middle=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,10,0,10),BackColor=Card};synopsis.Dock=DockStyle.Fill;synopsis.Multiline=true;synopsis.ReadOnly=true;synopsis.BorderStyle=BorderStyle.None;synopsis.ScrollBars=ScrollBars.Vertical;synopsis.BackColor=Card;synopsis.ForeColor=Color.White;synopsis.Font=new Font("Segoe UI",12);synopsis.Visible=false;middle.Controls.Add(epg);middle.Controls.Add(synopsis);inner.Controls.Add(middle,0,3);
            // Transport rows: two 48 px button rows, with the progress line filling the rest.
            var transport=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(0,4,0,0)};transport.RowStyles.Add(new RowStyle(SizeType.Absolute,48));transport.RowStyles.Add(new RowStyle(SizeType.Absolute,48));transport.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Pause always flips the flag and label, but it reaches the engine only when one
            // exists. Full screen does nothing until something is current. Array.IndexOf maps each
            // of the four buttons to its width in the parallel array, so 110, 76, 120 and 34 px.
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};var secondary=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};watch=Button("▶ Lejátszás",async()=>await PlaySelected());((SoftButton)watch).Primary=true;pause=Button("Szünet",()=>{paused=!paused;if(engine!=null)engine.Pause(paused);pause.Text=paused?"Folytatás":"Szünet";});full=Button("Teljes képernyő",()=>{if(current!=null)ToggleFull();});var favorite=Button("★",()=>Favorite());foreach(var button in new[]{watch,pause,full,favorite}){button.AutoSize=false;button.Size=new Size(new[]{110,76,120,34}[Array.IndexOf(new[]{watch,pause,full,favorite},button)],40);buttons.Controls.Add(button);}secondary.Controls.Add(Button("Hang",()=>Tracks(false)));secondary.Controls.Add(Button("Felirat",()=>Tracks(true)));infoButton=Button("EPG",()=>EpgDialog());secondary.Controls.Add(infoButton);
            // Episode stepping moves -1 or +1. The buttons start hidden and are kept in
            // episodeButtons so other code can show them for series.
            foreach(var button in new[]{Button("‹ Epizód",async ()=>await PlayEpisode(-1)),Button("Epizód ›",async ()=>await PlayEpisode(1))}){episodeButtons.Add(button);button.Visible=false;secondary.Controls.Add(button);}
            // The seek bar sets dragging while the mouse is held and seeks once on release, so
            // moving the thumb doesn't issue a seek per step. KeyUp seeks after keyboard moves.
            // Volume runs 0 to 100 and starts at 80 before its handler is attached, so there is no
            // engine call during construction; later changes reach only a live engine.
            var progress=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1};progress.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,124));progress.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));progress.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,58));progress.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));time.Dock=DockStyle.Fill;time.Text="Élő adás";time.TextAlign=ContentAlignment.MiddleLeft;progress.Controls.Add(time,0,0);seek.Dock=DockStyle.Fill;seek.Maximum=10000;seek.TickStyle=TickStyle.None;seek.MouseDown+=(s,e)=>dragging=true;seek.MouseUp+=(s,e)=>{dragging=false;SeekTo(seek.Value);};seek.KeyUp+=(s,e)=>SeekTo(seek.Value);progress.Controls.Add(seek,1,0);progress.Controls.Add(new Label{Text="Hang",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight},2,0);volume.Dock=DockStyle.Fill;volume.Maximum=100;volume.Value=80;volume.TickStyle=TickStyle.None;volume.ValueChanged+=(s,e)=>{if(engine!=null)engine.Volume(volume.Value);};progress.Controls.Add(volume,3,0);transport.Controls.Add(buttons,0,0);transport.Controls.Add(secondary,0,1);transport.Controls.Add(progress,0,2);inner.Controls.Add(transport,0,4);
            var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};bottom.RowStyles.Add(new RowStyle(SizeType.Absolute,28));bottom.RowStyles.Add(new RowStyle(SizeType.Percent,100));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,270));root.Controls.Add(bottom,0,2);
            // Clicking passes the address to Process.Start, which hands it to the shell to open in
            // the default browser.
            var melmeVexLink=new LinkLabel{Text="www.player-site.example  ·  Windows 0.3.15",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,LinkColor=Accent,ActiveLinkColor=Color.White};melmeVexLink.LinkClicked+=(s,e)=>Process.Start("https://player-site.example/");bottom.Controls.Add(melmeVexLink,1,1);
            // The monitor label's visibility follows the saved flag. The right footer column is
            // widened before the licence footer is added, and UpdateLicenseFooter fills its text.
            status.Dock=DockStyle.Fill;status.ForeColor=Accent;status.Text="MelmeVex • Adj hozzá lejátszási listát a kezdéshez";bottom.Controls.Add(status,0,0);monitor.Dock=DockStyle.Fill;monitor.ForeColor=Accent;monitor.Font=new Font("Segoe UI",10);monitor.TextAlign=ContentAlignment.MiddleRight;monitor.Visible=monitorEnabled;bottom.Controls.Add(monitor,0,1);licenseFooter.Dock=DockStyle.Fill;licenseFooter.Font=new Font("Segoe UI",10);licenseFooter.AutoEllipsis=true;UpdateLicenseFooter();licenseFooter.ForeColor=Accent;licenseFooter.TextAlign=ContentAlignment.MiddleRight;bottom.ColumnStyles[1].Width=470;bottom.Controls.Add(licenseFooter,1,0);
            // Both Shown handlers fire together: the 30-second presence timer starts and Startup
            // runs at the same time, so a heartbeat tick can arrive before Startup has finished. The
            // presence timer is disposed on FormClosed. MainFormClosing cancels the first close and
            // closes the form again once the engine is disposed.
            timer.Interval=500;timer.Tick+=async(s,e)=>await Tick();KeyDown+=OnFormKeyDown;var presenceTimer=new System.Windows.Forms.Timer{Interval=30000};presenceTimer.Tick+=OnHeartbeatTick;Shown+=(s,e)=>presenceTimer.Start();FormClosed+=(s,e)=>presenceTimer.Dispose();Shown+=(s,e)=>Startup();FormClosing+=MainFormClosing;} // main window
    }
}
