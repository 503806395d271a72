/*
 * Translates button and label text through a per-language table loaded from ui-languages.json
 * beside the executable. Load must run before T or Apply return translations.
 */
using System; using System.Collections.Generic; using System.IO; using System.Windows.Forms;
namespace MelmeVex;
public static class UiLanguage{
    static Dictionary<string,string>words=new Dictionary<string,string>();
    public static readonly string[]Codes={"auto","hu","en","de","es","it","zh","ja","ru"};
    public static readonly object[]Names={"Automatikus","Magyar","English","Deutsch","Español","Italiano","中文","日本語","Русский"};
    /// <summary>
    /// auto becomes the OS UI language's two-letter code and hu empties the table. Unsupported
    /// codes fall back to en. A missing file, an unreadable file or an absent language leaves texts
    /// unchanged.
    /// </summary>
    public static void Load(string code){words.Clear();if(code=="auto")code=System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;if(code=="hu")return;if(Array.IndexOf(Codes,code)<0)code="en";try{var all=Json.Parse<Dictionary<string,Dictionary<string,string>>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui-languages.json")));if(all.ContainsKey(code))words=all[code];}catch{}}
    /// <summary>
    /// Returns the input itself when no translation exists.
    /// </summary>
    public static string T(string text){string s;return words.TryGetValue(text,out s)?s:text;}
    /// <summary>
    /// The first pass saves each original text in Tag, so later passes translate from that original
    /// and not from an earlier translation.
    /// </summary>
    public static void Apply(Control root){if(root is Button||root is Label){if(root.Tag==null)root.Tag=root.Text;root.Text=T(Convert.ToString(root.Tag));}foreach(Control child in root.Controls)Apply(child);}
}
