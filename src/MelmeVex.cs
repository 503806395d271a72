/*
 * Shows a modal countdown dialog for auto-starting the next episode, tracks whether playback
 * controls should be shown based on pointer movement, and holds license fields. The dialog starts
 * its stopwatch when shown, refreshes every 200 ms, and closes with OK at zero. PlaybackChrome
 * relies on repeated Update calls with caller-supplied times.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;
namespace MelmeVex{
sealed class NextEpisodeWindow:Form{
readonly Timer timer=new Timer{Interval=200};
readonly Stopwatch elapsed=new Stopwatch();
readonly Label message;
readonly string episode;
readonly Func<long> clock;
public NextEpisodeWindow(string name,Color background,Color foreground,Func<long> testClock=null){
// Tests can supply elapsed milliseconds here; otherwise the stopwatch is read, which only starts
// when the form is shown.
clock=testClock??(()=>elapsed.ElapsedMilliseconds);
episode=name;
Text="Következő epizód";Size=new Size(660,250);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=background;ForeColor=foreground;ShowInTaskbar=false;
message=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Font=new Font("Segoe UI",14F),AutoEllipsis=true};Controls.Add(message);
var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,Padding=new Padding(16,8,8,8)};
var cancel=new Button{Text="Ne induljon tovább",AutoSize=true,DialogResult=DialogResult.Cancel};var start=new Button{Text="Indítás most",AutoSize=true,DialogResult=DialogResult.OK};
// Enter and Escape both press cancel, so a stray keypress stops autoplay rather than starting it.
buttons.Controls.Add(cancel);buttons.Controls.Add(start);Controls.Add(buttons);AcceptButton=cancel;CancelButton=cancel;
Shown+=(s,e)=>{cancel.Focus();elapsed.Restart();UpdateCountdown();timer.Start();};
timer.Tick+=(s,e)=>UpdateCountdown();
// Switching away counts as cancelling; the Visible check skips deactivation while the form is not
// shown.
Deactivate+=(s,e)=>{if(Visible)DialogResult=DialogResult.Cancel;};
FormClosed+=(s,e)=>{timer.Dispose();};
}
void UpdateCountdown(){
int seconds=EpisodeCountdownClock.Remaining(clock());
// Reaching zero closes the dialog as if start were pressed.
if(seconds==0){timer.Stop();DialogResult=DialogResult.OK;return;}
message.Text=episode+"\n\nKövetkező epizód "+seconds+" másodperc múlva";
}
}
public sealed class PlaybackChrome{
public const int RevealDistance=100;
public const long HideDelay=3000;
Point anchor;long activeAt;
public bool Visible{get;private set;}
public PlaybackChrome(Point position,long now){anchor=position;activeAt=now;Visible=true;}
public bool Update(Point position,long now,bool interacting){
// Deltas are widened to long so squaring large coordinates cannot overflow. Moving from (0,0) to
// (60,80) gives 10000, exactly the threshold, so it reveals.
long dx=(long)position.X-anchor.X,dy=(long)position.Y-anchor.Y;
if(dx*dx+dy*dy>=RevealDistance*RevealDistance){anchor=position;activeAt=now;Visible=true;}
if(interacting){activeAt=now;Visible=true;}
// Hiding re-anchors at the current position, so revealing again needs a fresh 100-unit move.
if(Visible&&now-activeAt>=HideDelay){Visible=false;anchor=position;}
return Visible;
}
}
public class LicenseState{
public string Code="",Payload="",Signature="",PublicKey="",Id="",Secret="";
public long MaxTime=0;
}
}
