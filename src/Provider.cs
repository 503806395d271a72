/*
 * Talks to an IPTV source in one of two modes, chosen by Settings.Xtream: a player_api.php account
 * queried over HTTP, or an M3U playlist held as in-memory text, a local file or a URL. The static
 * factories FromAddress and FromM3uFile build the Saved settings, and a Provider instance then
 * uses them for Login, Load, Details, Episodes and Epg. Every network read goes through the shared
 * HttpClient, mostly via Get, which caps the body size. Load also records category names per kind
 * in the locked groups dictionary for Categories, and in playlist mode it may set Settings.Epg for
 * a later Epg call.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
namespace MelmeVex
{
    // Xtream API és M3U/EPG szolgáltató.
    public sealed class Provider : IDisposable
    {
        /// <summary>
        /// Shared by all requests and released in Dispose. Its handler decompresses gzip and
        /// deflate bodies, and it uses a 30-second timeout.
        /// </summary>
        private readonly HttpClient http;
        public readonly Saved Settings;
        /// <summary>
        /// Category names per kind ("live", "movie", "series"), filled by Load in account mode and
        /// read by Categories. Access is locked because both run on async continuations.
        /// </summary>
        private readonly Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
        public Provider(Saved settings)
        {
            Settings = settings;
            http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MelmeVex-Windows/0.3");
        }
        public static Saved FromAddress(string address, string user, string password)
        {
            Uri uri;
            // Rejects relative addresses and any scheme other than http or https, for example file
            // paths or ftp.
            if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) throw new Exception("Teljes HTTP vagy HTTPS cím szükséges.");
            var settings = new Saved { Address = address.Trim(), User = user.Trim(), Password = password, Xtream = !string.IsNullOrWhiteSpace(user) };
            if (uri.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase))
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (query["username"] != null && query["password"] != null)
                {
                    settings.User = query["username"];
                    settings.Password = query["password"];
                    settings.Xtream = true;
                }
            }
            // Account calls append their own paths to Address, so only the scheme, host and port
            // are kept.
            if (settings.Xtream) settings.Address = uri.GetLeftPart(UriPartial.Authority);
            return settings;
        }
        // A bejelentkezési URL Xtream jelszavát is tartalmazza.
        private string Api(string action)
        {
            // Builds for example
            // "…/player_api.php?username=a&password=b&action=get_live_categories". With an empty
            // action it produces the plain login or account-info URL that Login uses.
            return Settings.Address.TrimEnd('/') + "/player_api.php?username=" + Uri.EscapeDataString(Settings.User) +
                   "&password=" + Uri.EscapeDataString(Settings.Password) + (action.Length > 0 ? "&action=" + action : "");
        }
        // Válasz kiolvasása, limit-ellenőrzéssel.
        public async Task<string> Get(string url, CancellationToken cancel)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed below
            // and can be cut off before it is fully buffered.
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var memory = new MemoryStream())
                {
                    var buffer = new byte[32768];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                    {
                        // The limit is checked before each write, so the buffer never grows past
                        // 64 MiB. A larger response throws instead of being truncated.
                        if (memory.Length + read > 67108864L) throw new Exception("A válasz túl nagy.");
                        memory.Write(buffer, 0, read);
                    }
                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    return Encoding.UTF8.GetString(memory.ToArray());
                }
            }
        }
        /// <summary>
        /// Does nothing in playlist mode. In account mode it throws unless user_info exists and its
        /// auth is "1". A non-empty status other than "Active" also throws, while a missing status
        /// is accepted.
        /// </summary>
        public async Task Login(CancellationToken cancel)
        {
            if (!Settings.Xtream) return;
            var result = Json.Object(await Get(Api(""), cancel).ConfigureAwait(false));
            object info;
            if (!result.TryGetValue("user_info", out info)) throw new Exception("Sikertelen bejelentkezés.");
            var user = info as Dictionary<string, object>;
            if (user == null || Json.S(user, "auth") != "1") throw new Exception("Hibás bejelentkezési adatok.");
            var status = Json.S(user, "status");
            if (status.Length > 0 && !status.Equals("Active", StringComparison.OrdinalIgnoreCase)) throw new Exception("Az előfizetés nem aktív.");
        }
        public List<string> Categories(string kind)
        {
            List<string> categories;
            // Returns a copy so callers can't change the shared list. A kind that hasn't been
            // loaded yet, or any kind in playlist mode, gives an empty list.
            lock (groups) return groups.TryGetValue(kind, out categories) ? new List<string>(categories) : new List<string>();
        }
        public async Task<List<Item>> Load(string kind, CancellationToken cancel)
        {
            if (!Settings.Xtream)
            {
                // The 32 MiB file cap only applies when the playlist is read from disk. RemoteText
                // skips it and a URL source is capped by Get instead.
                if (string.IsNullOrEmpty(Settings.RemoteText) && File.Exists(Settings.Address) && new FileInfo(Settings.Address).Length > 33554432L) throw new IOException("File too large");
                // Sources are tried in this order: RemoteText, then a local file read on a worker
                // thread, then an HTTP download.
                var data = !string.IsNullOrEmpty(Settings.RemoteText) ? Settings.RemoteText : (File.Exists(Settings.Address) ? await Task.Run(delegate { return File.ReadAllText(Settings.Address); }, cancel).ConfigureAwait(false) : await Get(Settings.Address, cancel).ConfigureAwait(false));
                var items = ParseM3u(data);
                // Looks for a guide URL in the playlist header attributes. A relative value is
                // resolved against the playlist address, and the result is stored in Settings.Epg,
                // which the playlist branch of Epg needs.
                var tv = Regex.Match(data, "(?:url-tvg|x-tvg-url)=\"([^\"]+)\"", RegexOptions.IgnoreCase);
                Uri epg;
                if (tv.Success && Uri.TryCreate(new Uri(Settings.Address), tv.Groups[1].Value, out epg)) Settings.Epg = epg.ToString();
                return items;
            }
            // The API calls movies "vod", so "movie" becomes for example get_vod_categories and
            // get_vod_streams.
            var xtream = kind == "movie" ? "vod" : kind;
            var categories = Json.Rows(Json.Parse<object>(await Get(Api("get_" + xtream + "_categories"), cancel).ConfigureAwait(false))).ToList();
            var names = new List<string>();
            var map = new Dictionary<string, string>();
            // map resolves category_id to a name, and a duplicate id keeps the last name. names
            // holds each distinct name once, in server order, and is later stored for Categories.
            foreach (var row in categories)
            {
                var name = Json.S(row, "category_name");
                map[Json.S(row, "category_id")] = name;
                if (!names.Contains(name)) names.Add(name);
            }
            // Series use get_series and are keyed by series_id. The other kinds use
            // get_<kind>_streams and stream_id.
            var streams = Json.Rows(Json.Parse<object>(await Get(Api(kind == "series" ? "get_series" : "get_" + xtream + "_streams"), cancel).ConfigureAwait(false)));
            var result = new List<Item>();
            foreach (var row in streams)
            {
                var id = Json.S(row, kind == "series" ? "series_id" : "stream_id");
                // Rows without an id are skipped because no stream URL or detail lookup could be
                // built for them.
                if (id.Length == 0) continue;
                string group;
                map.TryGetValue(Json.S(row, "category_id"), out group);
                var ext = Json.S(row, "container_extension");
                // Only a purely alphanumeric extension goes into the URL. Anything else, including
                // empty, falls back to "ts" for live and "mp4" for other kinds.
                if (!Regex.IsMatch(ext, "^[A-Za-z0-9]+$")) ext = kind == "live" ? "ts" : "mp4";
                // Series items get an empty Url because they aren't playable themselves; Episodes
                // builds the episode URLs. Rows whose category is unknown get the fallback group
                // name.
                result.Add(new Item
                {
                    Id = id,
                    Name = Json.S(row, "name"),
                    Kind = kind,
                    Group = group ?? "Egyéb",
                    Art = Artwork(row, kind),
                    Plot = Json.S(row, "plot"),
                    EpgId = Json.S(row, "epg_channel_id"),
                    Duration = DurationOf(row),
                    Updated = Json.N(Json.S(row, kind == "series" ? "last_modified" : "added")),
                    Url = kind == "series" ? "" : Stream(kind, id, ext)
                });
            }
            // The list is replaced only after every row has been read, so Categories never sees a
            // half-built list.
            lock (groups) groups[kind] = names;
            return result;
        }
        public static string Artwork(Dictionary<string, object> row, string kind)
        {
            // Returns the first non-blank image field. Series try cover first, other kinds try
            // stream_icon first.
            foreach (var name in kind == "series" ? new[] { "cover", "stream_icon", "movie_image" } : new[] { "stream_icon", "cover", "movie_image" })
            {
                var value = Json.S(row, name).Trim();
                if (value.Length > 0) return value;
            }
            return "";
        }
        /// <summary>
        /// Fills in a movie's details with get_vod_info, in account mode only. It only overwrites
        /// Duration and Plot when the server gives a non-empty value, and it only sets Art when the
        /// item has none.
        /// </summary>
        public async Task Details(Item item, CancellationToken cancel)
        {
            if (!Settings.Xtream || item.Kind != "movie") return;
            var result = Json.Object(await Get(Api("get_vod_info") + "&vod_id=" + Uri.EscapeDataString(item.Id), cancel).ConfigureAwait(false));
            object info;
            if (!result.TryGetValue("info", out info)) return;
            var row = info as Dictionary<string, object>;
            if (row == null) return;
            var duration = DurationOf(row);
            if (duration > 0) item.Duration = duration;
            var plot = Json.S(row, "plot");
            if (plot.Length == 0) plot = Json.S(row, "description");
            if (plot.Length > 0) item.Plot = plot;
            if (item.Art.Length == 0) item.Art = Artwork(row, "movie");
        }
        /// <summary>
        /// Returns milliseconds, or 0 when unknown. duration_secs "5400" gives 5400000. Without it,
        /// a "duration" of "01:30:00" is parsed as a TimeSpan and also gives 5400000. Both paths
        /// reject values over 30 days (2592000 seconds).
        /// </summary>
        public static long DurationOf(Dictionary<string, object> info)
        {
            var seconds = Json.N(Json.S(info, "duration_secs"));
            if (seconds > 0 && seconds <= 2592000L) return seconds * 1000L;
            TimeSpan span;
            return TimeSpan.TryParse(Json.S(info, "duration"), System.Globalization.CultureInfo.InvariantCulture, out span) && span.TotalSeconds > 0 && span.TotalDays <= 30 ? (long)span.TotalMilliseconds : 0;
        }
        string Stream(string kind, string id, string ext)
        {
            // Builds for example Stream("movie", "42", "mkv") as "…/movie/a/b/42.mkv", with the
            // user and password escaped as path segments.
            return Settings.Address.TrimEnd('/') + "/" + kind + "/" + Uri.EscapeDataString(Settings.User) + "/" + Uri.EscapeDataString(Settings.Password) + "/" + id + "." + ext;
        }
        /// <summary>
        /// Calls get_series_info. "episodes" maps each season key to a list of episode rows. A
        /// missing or wrongly shaped value gives an empty list.
        /// </summary>
        public async Task<List<Item>> Episodes(Item series, CancellationToken cancel)
        {
            var result = Json.Object(await Get(Api("get_series_info") + "&series_id=" + Uri.EscapeDataString(series.Id), cancel).ConfigureAwait(false));
            var items = new List<Item>();
            object raw;
            if (!result.TryGetValue("episodes", out raw)) return items;
            var episodes = raw as Dictionary<string, object>;
            if (episodes == null) return items;
            // Season keys are ordered by their numeric value, so "10" comes after "2".
            foreach (var season in episodes.OrderBy(delegate(KeyValuePair<string, object> x) { return Json.N(x.Key); }))
                foreach (var row in Json.Rows(season.Value))
                {
                    var id = Json.S(row, "id");
                    var ext = Json.S(row, "container_extension");
                    if (id.Length == 0) continue;
                    object infoRaw;
                    var info = row.TryGetValue("info", out infoRaw) ? infoRaw as Dictionary<string, object> : null;
                    // The extension is taken from the row, or else from its nested info. It is
                    // validated as in Load but defaults to "mp4".
                    if (ext.Length == 0 && info != null) ext = Json.S(info, "container_extension");
                    if (!Regex.IsMatch(ext, "^[A-Za-z0-9]+$")) ext = "mp4";
                    items.Add(new Item
                    {
                        Id = id,
                        Name = Json.S(row, "title"),
                        Kind = "episode",
                        Group = "Évad " + season.Key,
                        Season = (int)Json.N(season.Key),
                        Episode = (int)Json.N(Json.S(row, "episode_num")),
                        Duration = info == null ? DurationOf(row) : DurationOf(info),
                        Url = EpisodeUrl(row, id, ext),
                        Art = series.Art,
                        Plot = series.Plot
                    });
                }
            // The final sort by Season and then Episode also orders the episodes inside each
            // season, which the server may list in any order.
            return items.OrderBy(delegate(Item x) { return x.Season; }).ThenBy(delegate(Item x) { return x.Episode; }).ToList();
        }
        string EpisodeUrl(Dictionary<string, object> row, string id, string ext)
        {
            // A row's absolute http or https direct_source takes priority over the URL built from
            // the account credentials.
            var direct = Json.S(row, "direct_source");
            Uri uri;
            if (Uri.TryCreate(direct, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https")) return uri.AbsoluteUri;
            return Stream("series", id, ext);
        }
        /// <summary>
        /// Returns today's programmes for an item. In account mode they come from the server's EPG
        /// actions. In playlist mode the XMLTV file at Settings.Epg is streamed and filtered by
        /// item.EpgId. Without a guide URL or EpgId the result is empty.
        /// </summary>
        public async Task<List<Programme>> Epg(Item item, CancellationToken cancel)
        {
            var result = new List<Programme>();
            if (Settings.Xtream)
            {
                Dictionary<string, object> data;
                // Any failure other than cancellation is treated as no data, so the short-EPG call
                // below gets a chance.
                try { data = Json.Object(await Get(Api("get_simple_data_table") + "&stream_id=" + Uri.EscapeDataString(item.Id), cancel).ConfigureAwait(false)); }
                catch (OperationCanceledException) { throw; }
                catch { data = new Dictionary<string, object>(); }
                object listings;
                var rows = data.TryGetValue("epg_listings", out listings) ? Json.Rows(listings).ToList() : new List<Dictionary<string, object>>();
                if (rows.Count == 0)
                {
                    // This fallback call is not guarded, so its errors reach the caller.
                    data = Json.Object(await Get(Api("get_short_epg") + "&stream_id=" + Uri.EscapeDataString(item.Id) + "&limit=30", cancel).ConfigureAwait(false));
                    if (data.TryGetValue("epg_listings", out listings)) rows = Json.Rows(listings).ToList();
                }
                foreach (var row in rows)
                {
                    var start = Time(Json.S(row, "start_timestamp"), Json.S(row, "start"));
                    var end = Time(Json.S(row, "stop_timestamp"), Json.S(row, "end"));
                    // When stop_timestamp or end don't yield an end after start, end_timestamp is
                    // tried instead. Rows still without a positive length are dropped.
                    if (end <= start) end = Time(Json.S(row, "end_timestamp"), Json.S(row, "end"));
                    // Titles and descriptions may come base64-encoded, and Decode returns plain
                    // text unchanged.
                    if (end > start) result.Add(new Programme { Title = Decode(Json.S(row, "title")), Description = Decode(Json.S(row, "description")), Start = start, End = end });
                }
                return Today(result);
            }
            if (Settings.Epg.Length == 0 || item.EpgId.Length == 0) return new List<Programme>();
            using (var response = await http.GetAsync(Settings.Epg, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var raw = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    System.IO.Stream source = raw;
                    // Gzip is detected only by a ".gz" URL suffix. Compression announced by HTTP
                    // headers is already handled by the client handler.
                    if (Settings.Epg.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) source = new GZipStream(raw, CompressionMode.Decompress);
                    using (source)
                    using (var reader = XmlReader.Create(source, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 67108864L }))
                    {
                        var programmes = new List<Programme>();
                        while (reader.Read())
                        {
                            // Large guides can take long to read, so cancellation is checked on
                            // every node.
                            cancel.ThrowIfCancellationRequested();
                            if (reader.NodeType != XmlNodeType.Element || reader.Name != "programme" || reader.GetAttribute("channel") != item.EpgId) continue;
                            var start = XmlTime(reader.GetAttribute("start"));
                            var end = XmlTime(reader.GetAttribute("stop"));
                            var title = "";
                            var description = "";
                            // Reading the title and desc children through a subtree reader, and
                            // then disposing it, leaves the outer reader on the programme's end
                            // tag, so the outer loop continues with the next sibling.
                            using (var child = reader.ReadSubtree())
                                while (child.Read())
                                    if (child.NodeType == XmlNodeType.Element && (child.Name == "title" || child.Name == "desc"))
                                    {
                                        var name = child.Name;
                                        using (var value = child.ReadSubtree()) { value.Read(); var text = value.ReadElementContentAsString(); if (name == "title") title = text; else description = text; }
                                    }
                            if (end > start) programmes.Add(new Programme { Title = title, Description = description, Start = start, End = end });
                        }
                        return Today(programmes);
                    }
                }
            }
        }
        public static List<Programme> Today(List<Programme> items)
        {
            // Keeps programmes that overlap today's local day, from midnight to the next midnight,
            // including ones that started yesterday or end tomorrow, sorted by start time.
            return items.Where(delegate(Programme x) { return x.End > DateTime.Today && x.Start < DateTime.Today.AddDays(1); }).OrderBy(delegate(Programme x) { return x.Start; }).ToList();
        }
        /// <summary>
        /// A positive Unix timestamp in seconds is converted from UTC to local time. Otherwise the
        /// fallback text is parsed with the current culture. DateTime.MinValue means unknown, which
        /// the end &gt; start checks then reject.
        /// </summary>
        static DateTime Time(string stamp, string fallback)
        {
            var value = Json.N(stamp);
            if (value > 0) return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToLocalTime();
            DateTime date;
            return DateTime.TryParse(fallback, out date) ? date : DateTime.MinValue;
        }
        static DateTime XmlTime(string text)
        {
            DateTimeOffset value;
            // Parses the XMLTV "yyyyMMddHHmmss zzz" form. When that fails, ParseXmlOffset tries
            // other forms.
            return DateTimeOffset.TryParseExact(text, "yyyyMMddHHmmss zzz", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value.LocalDateTime : ParseXmlOffset(text);
        }
        static DateTime ParseXmlOffset(string text)
        {
            // An offset like "+0100" becomes "+01:00" by inserting a colon at index 18, after the
            // 14 digits, the space, the sign and the hour, and the text is parsed again. After the
            // insert the pattern no longer matches, so this can't recurse a second time.
            if (text != null && Regex.IsMatch(text, "^[0-9]{14} [+-][0-9]{4}$")) return XmlTime(text.Insert(18, ":"));
            DateTime date;
            // As a last resort only the 14 leading digits are read, as an unspecified-kind time
            // with no offset.
            return text != null && text.Length >= 14 && DateTime.TryParseExact(text.Substring(0, 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }
        public static string Decode(string value)
        {
            try
            {
                var bytes = Convert.FromBase64String(value);
                // The decoder throws on invalid bytes, so non-base64 text or bytes that aren't
                // valid UTF-8 land in the catch and return the input.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                // Plain words can also be valid base64. Decoded text that contains control
                // characters other than CR, LF and tab is treated as a false match, and the
                // original is kept.
                return text.Any(delegate(char c) { return char.IsControl(c) && c != '\r' && c != '\n' && c != '\t'; }) ? value : text;
            }
            catch { return value; }
        }
        /// <summary>
        /// Turns a local playlist into settings. It throws on a missing, oversized or empty file.
        /// Otherwise it keeps the file path, unless the check below shows the file is an account
        /// export.
        /// </summary>
        public static Saved FromM3uFile(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 33554432) throw new IOException("Invalid file");
            var items = ParseM3u(File.ReadAllText(path));
            if (items.Count == 0) throw new IOException("Empty playlist");
            // This applies only when every entry lacks a group, art and EPG id and every URL
            // counted as live, yet some name looks like VOD, such as "S01E02" or a
            // "(19xx)"/"(20xx)" year.
            if (items.Count > 1 && items.All(delegate(Item x) { return x.Group == "Egyéb" && x.Art.Length == 0 && x.EpgId.Length == 0 && x.Kind == "live"; }))
            {
                if (items.Any(delegate(Item x) { return Regex.IsMatch(x.Name, @"\bS\d+E\d+\b|\((19|20)\d{2}\)", RegexOptions.IgnoreCase); }))
                {
                    Uri first = new Uri(items[0].Url);
                    string[] parts = first.AbsolutePath.Split(new char[] { '/' });
                    // "/live/u/p/1.ts" splits into five parts, the first being empty. Only when
                    // all URLs share the host and the user/password segments does the file become
                    // an account built from those credentials.
                    if (parts.Length == 5 && parts[1] == "live" && items.All(delegate(Item x) { var u = new Uri(x.Url); var p = u.AbsolutePath.Split(new char[] { '/' }); return p.Length == 5 && p[1] == "live" && p[2] == parts[2] && p[3] == parts[3] && u.GetLeftPart(UriPartial.Authority) == first.GetLeftPart(UriPartial.Authority); })) return FromAddress(first.GetLeftPart(UriPartial.Authority), Uri.UnescapeDataString(parts[2]), Uri.UnescapeDataString(parts[3]));
                }
            }
            return new Saved { Address = Path.GetFullPath(path) };
        }
        public static List<Item> ParseM3u(string text)
        {
            var result = new List<Item>();
            Item pending = null;
            // Splitting on LF and trimming also handles CRLF files.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                {
                    // The name is looked for after the last quote, so commas inside attribute
                    // values such as group-title don't cut it. If there is no comma after it, the
                    // first comma is used.
                    int comma = line.IndexOf(',', line.LastIndexOf('"') + 1);
                    if (comma < 0) comma = line.IndexOf(',');
                    pending = new Item
                    {
                        
                        Name = comma < 0 ? "Névtelen" : line.Substring(comma + 1),
                        Group = Attribute(line, "group-title"),
                        Art = Attribute(line, "tvg-logo"),
                        EpgId = Attribute(line, "tvg-id")
                    };
                    continue;
                }
                // An entry is completed by the next non-comment line. If that line isn't an http
                // or https URL the entry is discarded, and URL lines without a preceding #EXTINF
                // are ignored.
                if (pending != null && !line.StartsWith("#") && line.Length > 0)
                {
                    Uri uri;
                    if (Uri.TryCreate(line, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                    {
                        pending.Url = line;
                        var lower = uri.AbsolutePath.ToLowerInvariant();
                        // The kind is guessed from the URL path: "/movie/" gives movie, "/series/"
                        // gives episode, and anything else gives live.
                        pending.Kind = lower.Contains("/movie/") ? "movie" : lower.Contains("/series/") ? "episode" : "live";
                        if (pending.Group.Length == 0) pending.Group = "Egyéb";
                        result.Add(pending);
                    }
                    pending = null;
                }
            }
            return result;
        }
        static string Attribute(string line, string name)
        {
            // Returns the first case-insensitive name="value" match, or an empty string when the
            // attribute is missing.
            var match = Regex.Match(line, Regex.Escape(name) + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            return match.Groups[1].Value;
        }
        public void Dispose() { http.Dispose(); }
    }
}
