/*
 * Keeps user settings as JSON encrypted with Windows DPAPI for the current user, and defines the
 * item, programme-guide and watch-history records those settings hold. Read decrypts and parses
 * settings.bin, and Write serializes, encrypts and swaps in a replacement file. Json wraps
 * JavaScriptSerializer and adds lenient helpers for reading untyped parsed rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace MelmeVex;
/// <summary>
/// Key is Kind plus Id, or plus Group|Name when Id is empty; for example Kind live, no Id, Group
/// News and Name BBC give live:News|BBC.
/// </summary>
public class Item{public string Id="",Name="",Group="",Url="",Kind="live",Art="",Plot="",EpgId="";public int Season,Episode; public long Updated,Duration;public string Key=>Kind+":"+(!string.IsNullOrEmpty(Id)?Id:Group+"|"+Name);}
/// <summary>
/// Progress returns -1 for an unset start or a non-positive span, otherwise the elapsed percentage
/// clamped to 0..100; a 60-minute show 15 minutes in gives 25.
/// </summary>
public class Programme{public DateTime Start,End;public string Title="",Description="";public int Progress(DateTime now){if(Start==DateTime.MinValue||End<=Start)return -1;return (int)Math.Max(0,Math.Min(100,(now-Start).TotalMilliseconds*100/(End-Start).TotalMilliseconds));}public bool Current=>Start<=DateTime.Now&&End>DateTime.Now;public override string ToString()=>Start.ToString("HH:mm")+" – "+End.ToString("HH:mm")+"   "+Title;}
public class Mark{public long Position,Duration;public DateTime Seen;public bool Done;public string EpisodeId="";}
public class Saved{
    public long UpdateChecked, WebRevision=-1, WebAck=-1; public bool Xtream,AutoReconnect=true,Monitor; public int Theme,Zoom;public int IdleHours=4;
    public Dictionary<string,Mark>History=new Dictionary<string,Mark>();public List<string>Favorites=new List<string>();
    public string MediaDirectory="",RemoteText="",Address="",User="",Password="",Epg="",LastKey="",Language="auto";
}
public static class Storage{
    public static string DirectoryPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MelmeVex");
    static string FilePath=>Path.Combine(DirectoryPath,"settings.bin");
    /// <summary>
    /// Any failure to read, decrypt or parse, a missing file included, yields a new Saved with
    /// default values.
    /// </summary>
    public static Saved Read(){try{var secure=File.ReadAllBytes(FilePath);return Json.Parse<Saved>(Encoding.UTF8.GetString(ProtectedData.Unprotect(secure,null,DataProtectionScope.CurrentUser)));}catch{return new Saved();}}
    /// <summary>
    /// The encrypted bytes go to a .tmp file first, so an interrupted write leaves the previous
    /// settings.bin in place; File.Replace needs an existing target, hence File.Move on the first
    /// save.
    /// </summary>
    public static void Write(Saved state){Directory.CreateDirectory(DirectoryPath);var temp=FilePath+".tmp";byte[] secure=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Stringify(state)),null,DataProtectionScope.CurrentUser);File.WriteAllBytes(temp,secure);if(File.Exists(FilePath))File.Replace(temp,FilePath,null);else File.Move(temp,FilePath);}
}
public static class Json{
    /// <summary>
    /// A new serializer is built per call, with a 64 MiB length cap and a recursion depth of 128.
    /// </summary>
    static System.Web.Script.Serialization.JavaScriptSerializer Serializer()=>new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=64*1024*1024,RecursionLimit=128};
    public static T Parse<T>(string text)=>Serializer().Deserialize<T>(text);
    public static string Stringify(object value)=>Serializer().Serialize(value);
    public static Dictionary<string,object>Object(string text)=>Parse<Dictionary<string,object>>(text);
    /// <summary>
    /// Returns an empty string for a missing or null key, and formats numbers with the invariant
    /// culture.
    /// </summary>
    public static string S(Dictionary<string,object>row,string key){object v;return row.TryGetValue(key,out v)&&v!=null?Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture):"";}
    /// <summary>
    /// Any text that doesn't parse as a long, empty text included, gives 0.
    /// </summary>
    public static long N(string value){long n;return long.TryParse(value,out n)?n:0;}
    /// <summary>
    /// Yields nothing for a non-enumerable value and skips elements that are not JSON objects.
    /// </summary>
    public static IEnumerable<Dictionary<string,object>>Rows(object value){var list=value as System.Collections.IEnumerable;if(list==null)yield break;foreach(var row in list)if(row is Dictionary<string,object>d)yield return d;}
}
