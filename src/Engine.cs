/*
 * Wraps a libVLC media player drawing into a given window handle, and maps local video folders to
 * browsable nodes and playable items. Play, Stop and Dispose take one semaphore in turn, and Play
 * and Stop set Changing while the native media is swapped on a worker thread. During that swap
 * every getter returns an empty or zero value and every control call does nothing, so a polling UI
 * never touches a player that is half switched. Strings cross the native boundary as UTF-8 buffers
 * that the caller allocates and frees.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace MelmeVex {
/// <summary>
/// The libVLC player state in which the media has played to its end (libvlc_Ended).
/// </summary>
public static class PlaybackState{public const int Ended=6;}
public sealed class Engine:IDisposable{
[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
 static extern bool SetDllDirectory(string path);
const string Dll="libvlc.dll";[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_new(int argc,IntPtr argv);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_release(IntPtr vlc);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_media_new_location(IntPtr vlc,IntPtr location);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_media_new_path(IntPtr vlc,IntPtr path);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_add_option(IntPtr media,IntPtr option);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_release(IntPtr media);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_media_player_new(IntPtr vlc);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_release(IntPtr player);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_set_media(IntPtr player,IntPtr media);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_set_hwnd(IntPtr player,IntPtr hwnd);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_media_player_play(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_stop(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_set_pause(IntPtr player,int paused);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_media_player_get_state(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern long libvlc_media_player_get_time(IntPtr player);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern long libvlc_media_player_get_length(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_set_time(IntPtr player,long time);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_media_player_set_rate(IntPtr player,float rate);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_audio_set_volume(IntPtr player,int volume);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_video_set_scale(IntPtr player,float scale);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_video_set_crop_geometry(IntPtr player,IntPtr crop);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_video_get_size(IntPtr player,uint number,out uint width,out uint height);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_video_set_key_input(IntPtr player,int enable);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_video_set_mouse_input(IntPtr player,int enable);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_audio_get_track_count(IntPtr player);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_audio_get_track_description(IntPtr player);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern IntPtr libvlc_video_get_spu_description(IntPtr player);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_audio_set_track(IntPtr player,int id);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_video_set_spu(IntPtr player,int id);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_track_description_list_release(IntPtr description);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_media_player_is_seekable(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_set_position(IntPtr player,float fraction);
[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_audio_set_mute(IntPtr player,int mute);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern int libvlc_audio_get_mute(IntPtr player);[DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]private static extern void libvlc_media_player_next_frame(IntPtr player);
/// <summary>
/// Native libVLC instance and player handles, created once in the constructor and released only by
/// Dispose; disposed stops all later native calls.
/// </summary>
IntPtr instance,player;bool disposed;
/// <summary>
/// Changing is true only while Play or Stop runs its native work; serial lets one of Play, Stop or
/// Dispose run at a time.
/// </summary>
public bool Changing{get;private set;}readonly SemaphoreSlim serial=new SemaphoreSlim(1,1);
public Engine(IntPtr window){
string runtime=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtime");
// Both must be set before the first libvlc call, because the DLL import is resolved on that call
// and libVLC then looks for its plugins; the library and its plugins load from the runtime folder
// beside the executable.
SetDllDirectory(runtime);Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH",System.IO.Path.Combine(runtime,"plugins"));
instance=libvlc_new(0,IntPtr.Zero);if(instance==IntPtr.Zero)throw new Exception("A lejátszómotor nem indult. Csomagold ki a teljes ZIP-et.");
// Key and mouse input are turned off in the video output, so these events reach the hosting window
// instead of libVLC.
player=libvlc_media_player_new(instance);libvlc_media_player_set_hwnd(player,window);libvlc_video_set_key_input(player,0);libvlc_video_set_mouse_input(player,0);}
/// <summary>
/// Returns an unmanaged, zero-terminated UTF-8 copy that the caller must free with
/// Marshal.FreeHGlobal.
/// </summary>
static IntPtr Utf8(string value){byte[]b=Encoding.UTF8.GetBytes(value+"\0");IntPtr p=Marshal.AllocHGlobal(b.Length);Marshal.Copy(b,0,p,b.Length);return p;}
/// <summary>
/// Reads at most 4096 bytes up to the first zero byte; a null pointer gives an empty string.
/// </summary>
static string FromUtf8(IntPtr pointer){if(pointer==IntPtr.Zero)return "";int n=0;while(Marshal.ReadByte(pointer,n)!=0&&n<4096)n++;byte[]b=new byte[n];Marshal.Copy(pointer,b,0,n);return Encoding.UTF8.GetString(b);}
public async Task Play(string url){await serial.WaitAsync();try{if(disposed)return;Changing=true;
// An absolute file URI, such as one built by LocalMedia.Item, is opened by its local path; any
// other string goes to libVLC as a location.
await Task.Run(delegate{libvlc_media_player_stop(player);Uri u;bool local=Uri.TryCreate(url,UriKind.Absolute,out u)&&u.IsFile;IntPtr mrl=Utf8(local?u.LocalPath:url);IntPtr media=IntPtr.Zero;try{media=local?libvlc_media_new_path(instance,mrl):libvlc_media_new_location(instance,mrl);if(media==IntPtr.Zero)throw new Exception("Nem nyitható meg az adás.");
// Options are added before the media is attached to the player, so they apply when playback opens
// it.
foreach(string option in new[]{":network-caching=1500",":no-video-title-show"}){IntPtr text=Utf8(option);try{libvlc_media_add_option(media,text);}finally{Marshal.FreeHGlobal(text);}}
libvlc_media_player_set_media(player,media);if(libvlc_media_player_play(player)<0)throw new Exception("Nem indul a lejátszás.");}
finally{if(media!=IntPtr.Zero)libvlc_media_release(media);Marshal.FreeHGlobal(mrl);}});}finally{Changing=false;serial.Release();}}
public async Task Stop(){await serial.WaitAsync();try{if(disposed)return;Changing=true;await Task.Run(delegate{libvlc_media_player_stop(player);});}finally{Changing=false;serial.Release();}}
/// <summary>
/// Like the members below, this gives a neutral result instead of calling libVLC while disposed or
/// during a media switch.
/// </summary>
public bool Seekable{get{return !disposed&&!Changing&&libvlc_media_player_is_seekable(player)!=0;}}
/// <summary>
/// Returns 0 while disposed or switching; compare with PlaybackState.Ended to detect the end of
/// playback.
/// </summary>
public int State{get{return disposed||Changing?0:libvlc_media_player_get_state(player);}}
/// <summary>
/// Gives an empty string when no video size is available yet, otherwise text such as 1920x1080.
/// </summary>
public string Dimensions{get{uint w,h;return disposed||Changing||libvlc_video_get_size(player,0,out w,out h)!=0?"":w+"x"+h;}}
public long Time{get{return disposed||Changing?0:libvlc_media_player_get_time(player);}}
public long Length{get{return disposed||Changing?0:libvlc_media_player_get_length(player);}}
public void Pause(bool paused){if(!disposed&&!Changing)libvlc_media_player_set_pause(player,paused?1:0);}
/// <summary>
/// The fraction is clamped to 0..1, and nothing happens when the media cannot seek.
/// </summary>
public void SeekFraction(float fraction){if(!disposed&&!Changing&&Seekable)libvlc_media_player_set_position(player,Math.Max(0,Math.Min(1,fraction)));}
/// <summary>
/// When libVLC reports no length but the caller knows the duration, the time becomes a fraction:
/// time 30000 with duration 120000 seeks to 0.25. Negative times are clamped to 0.
/// </summary>
public void Seek(long time,long duration=0){if(disposed||Changing)return;if(Length<=0&&duration>0){SeekFraction((float)Math.Max(0,time)/duration);return;}libvlc_media_player_set_time(player,Math.Max(0,time));}
public void Rate(float rate){if(!disposed&&!Changing)libvlc_media_player_set_rate(player,rate);}
public void Volume(int volume){if(!disposed&&!Changing)libvlc_audio_set_volume(player,volume);}
/// <summary>
/// Each level trims 0.25 percent of each dimension, split between the two sides. At 1920x1080 and
/// level 10 this gives 24 and 13 pixels, so the geometry is 1872x1054+24+13. Level 0 sends an empty
/// string, which removes the crop. The call is skipped while the video size is unknown.
/// </summary>
public void Crop(int level){if(disposed||Changing)return;uint w,h;if(libvlc_video_get_size(player,0,out w,out h)!=0||w==0)return;int horizontal=(int)(w*level*0.0025/2),vertical=(int)(h*level*0.0025/2);string text=level==0?"":(w-2*horizontal)+"x"+(h-2*vertical)+"+"+horizontal+"+"+vertical;IntPtr crop=Utf8(text);try{libvlc_video_set_crop_geometry(player,crop);}finally{Marshal.FreeHGlobal(crop);}}
/// <summary>
/// Walks libVLC's linked track list and copies each name into a managed string before the list is
/// freed in the finally block.
/// </summary>
public System.Collections.Generic.List<Track> Tracks(bool subtitles){var result=new System.Collections.Generic.List<Track>();if(disposed||Changing)return result;IntPtr description=subtitles?libvlc_video_get_spu_description(player):libvlc_audio_get_track_description(player);try{var node=description;while(node!=IntPtr.Zero){TrackNative item=(TrackNative)Marshal.PtrToStructure(node,typeof(TrackNative));result.Add(new Track{Id=item.Id,Name=FromUtf8(item.Name)});node=item.Next;}}finally{if(description!=IntPtr.Zero)libvlc_track_description_list_release(description);}return result;}
public void SelectTrack(bool subtitles,int id){if(disposed||Changing)return;if(subtitles)libvlc_video_set_spu(player,id);else libvlc_audio_set_track(player,id);}
public void Mute(bool muted){if(!disposed&&!Changing)libvlc_audio_set_mute(player,muted?1:0);}
/// <summary>
/// Only a reported value of exactly 1 counts as muted.
/// </summary>
public bool Muted(){return !disposed&&!Changing&&libvlc_audio_get_mute(player)==1;}
/// <summary>
/// Forward steps one frame (libVLC pauses for it); libVLC has no previous frame, so a step back
/// seeks back by one frame at 25 fps.
/// </summary>
public void Frame(int delta){if(disposed||Changing)return;if(delta>0)libvlc_media_player_next_frame(player);else libvlc_media_player_set_time(player,Math.Max(0,libvlc_media_player_get_time(player)-40));}
/// <summary>
/// Id is the value libVLC uses for the track; ToString gives list controls the readable name.
/// </summary>
public class Track{public int Id;public string Name;public override string ToString(){return Name;}}
/// <summary>
/// Field order must match libVLC's track description record: id, name pointer, then next pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct TrackNative{public int Id;public IntPtr Name;public IntPtr Next;}
/// <summary>
/// Waits synchronously for a running Play or Stop to finish, so the player is never released while
/// it is being switched; later calls do nothing.
/// </summary>
public void Dispose(){serial.Wait();try{if(disposed)return;disposed=true;libvlc_media_player_stop(player);libvlc_media_player_release(player);libvlc_release(instance);}finally{serial.Release();}}}}
