/*
 * Lists the folders and supported video files of one directory, and turns one video file path into
 * a playable local Item. Files are matched only by extension, ignoring case.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
namespace MelmeVex {
public sealed class MediaNode{public string Name,Path;public bool Folder;public override string ToString(){return (Folder?"▸  ":"▶  ")+Name;}}
public static class LocalMedia {
static readonly HashSet<string> Extensions=new HashSet<string>(new[]{".mp4",".mkv",".avi",".mov",".m4v",".ts",".m2ts",".mts",".mpg",".mpeg",".vob",".webm",".wmv",".flv",".3gp"},StringComparer.OrdinalIgnoreCase);
public static bool Supported(string path){return Extensions.Contains(Path.GetExtension(path));}
/// <summary>
/// Throws once 10000 entries have been collected and another entry follows; files with other
/// extensions are left out.
/// </summary>
public static List<MediaNode> Browse(string path){var root=new DirectoryInfo(Path.GetFullPath(path));var nodes=new List<MediaNode>();foreach(var entry in root.EnumerateFileSystemInfos()) {if(nodes.Count>=10000)throw new IOException("Túl sok elem. Válassz egy kisebb mappát.");bool folder=(entry.Attributes&FileAttributes.Directory)!=0;if(folder||Supported(entry.Name))nodes.Add(new MediaNode{Name=entry.Name,Path=entry.FullName,Folder=folder});}
// Folders sort before files, because false orders ahead of true; names then sort without regard to
// case.
return nodes.OrderBy(x=>!x.Folder).ThenBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList();}
public static Item Item(string path) {
if(!Supported(path))throw new IOException("Nem támogatott videófájlkiterjesztés.");
// Id and Url both become the absolute file URI, which Engine.Play turns back into a local path.
// Plot holds the full file-system path.
string full=Path.GetFullPath(path);Uri uri=new Uri(full);
if(!uri.IsFile)throw new IOException("Helyi vagy Windows által csatlakoztatott hálózati fájl szükséges.");
return new Item{Id=uri.AbsoluteUri,Name=Path.GetFileNameWithoutExtension(full),Url=uri.AbsoluteUri,Kind="local",Group="Saját videók",Plot=full};
}}}
