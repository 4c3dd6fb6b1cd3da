/*
 * Keeps local settings for a game-state listener, installs the matching game config, and filters
 * posted game-state JSON into a short queue of chat lines. SourceSettings.Load reads or creates
 * the settings, including a 32-hex token. Install saves them and writes a config telling the game
 * to post to a localhost URI with that token. GsiFeed is built with the same token: Accept checks
 * each body, drops repeated or out-of-window chat events and queues only lines with Cyrillic
 * letters, while Take drains the queue and Status reports counters, all under one lock.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DotaChat
{
    internal sealed class SourceSettings
    {
        /// <summary>
        /// The settings file and GsiFeed's diagnostic dump both live here, under the user's local
        /// application data folder.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DotaChatTranslator");
        /// <summary>
        /// Embedded in the uri built by Configuration, so the listener must use this port and the
        /// /gsi path.
        /// </summary>
        public const int Port = 32147;
        public string Mode { get; set; }
        public string GameFolder { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Never returns null. A missing or unreadable file gives mode ocr, a bad token is
        /// replaced, and an invalid game folder is re-detected, possibly becoming an empty string.
        /// </summary>
        public static SourceSettings Load()
        {
            SourceSettings settings = null;
            try { settings = new JavaScriptSerializer().Deserialize<SourceSettings>(File.ReadAllText(Path.Combine(Folder, "source.json"))); }
            catch (IOException) { } catch (ArgumentException) { }
            if (settings == null) settings = new SourceSettings { Mode = "ocr" };
            // Guid format N gives 32 lowercase hex digits, which is the shape this regex accepts,
            // so a regenerated token passes on the next load.
            if (!Regex.IsMatch(settings.Token ?? "", "^[a-f0-9]{32}$")) settings.Token = Guid.NewGuid().ToString("N");
            if (!ValidGameFolder(settings.GameFolder)) settings.GameFolder = DetectGameFolder();
            return settings;
        }
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "source.json"), new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
        /// <summary>
        /// Null or empty fails at once; otherwise both game/dota and the executable under
        /// game/bin/win64 must exist.
        /// </summary>
        public static bool ValidGameFolder(string path) { return !string.IsNullOrEmpty(path) && Directory.Exists(Path.Combine(path, "game", "dota")) && File.Exists(Path.Combine(path, "game", "bin", "win64", "dota2.exe")); }
        /// <summary>
        /// Candidates are the registry SteamPath root plus each path entry in libraryfolders.vdf.
        /// The result is the first candidate whose dota 2 beta folder passes ValidGameFolder, or an
        /// empty string.
        /// </summary>
        private static string DetectGameFolder()
        {
            var libraries = new List<string>();
            using (RegistryKey steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                string root = steam == null ? "" : Convert.ToString(steam.GetValue("SteamPath"));
                if (!string.IsNullOrEmpty(root))
                {
                    libraries.Add(root);
                    try
                    {
                        string file = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                        // Doubled backslashes in each captured path are collapsed. A read failure
                        // leaves only the registry root as a candidate.
                        foreach (Match match in Regex.Matches(File.ReadAllText(file), "\"path\"\\s*\"([^\"]+)\""))
                            libraries.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                    catch (IOException) { }
                }
            }
            return libraries.Select(library => Path.Combine(library, "steamapps", "common", "dota 2 beta")).FirstOrDefault(ValidGameFolder) ?? "";
        }
        /// <summary>
        /// The game reads this key-value text. It posts provider, map and events data to the
        /// localhost listener and sends Token under auth, which GsiFeed.Accept compares.
        /// </summary>
        public string Configuration()
        {
            return "\"BridaLio Dota Chat Translator\"\n{\n  \"uri\" \"http://127.0.0.1:" + Port + "/gsi\"\n  \"timeout\" \"3.0\"\n  \"buffer\" \"0.1\"\n  \"throttle\" \"1.0\"\n  \"heartbeat\" \"5.0\"\n  \"event_timeout\" \"15.0\"\n  \"data\" { \"provider\" \"1\" \"map\" \"1\" \"events\" \"1\" }\n  \"auth\" { \"token\" \"" + Token + "\" }\n}\n";
        }
        /// <summary>
        /// Settings are saved before the config is written, so the persisted token matches the
        /// file. Returns the full path written.
        /// </summary>
        public string Install()
        {
            if (!ValidGameFolder(GameFolder)) throw new InvalidOperationException("پوشهٔ اصلی dota 2 beta را انتخاب کنید؛ فایل اجرای بازی پیدا نشد.");
            Save();
            string folder = Path.Combine(GameFolder, "game", "dota", "cfg", "gamestate_integration");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "gamestate_integration_bridalio_translator.cfg");
            string content = Configuration();
            // Differing existing content is first copied to a UTC millisecond-stamped .bak.
            // Overwrite is false, so a same-named backup throws instead of being replaced.
            if (File.Exists(file) && File.ReadAllText(file) != content) File.Copy(file, file + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak", false);
            File.WriteAllText(file, content, new UTF8Encoding(false));
            return file;
        }
    }

    /// <summary>
    /// One queued chat line; Take expires it once Received is more than 15 seconds old.
    /// </summary>
    internal sealed class GsiMessage { public string Text; public DateTime Received; }

    internal sealed class GsiFeed
    {
        private readonly object sync = new object();
        private readonly Queue<GsiMessage> queue = new Queue<GsiMessage>();
        /// <summary>
        /// Maps each dedupe key to its acceptance time. Entries expire after 120 seconds, the map
        /// is cleared on a new match id, and it is capped at 2048.
        /// </summary>
        private readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
        private readonly string token;
        private string match = "";
        private DateTime lastPacket;
        private DateTime lastDiagnostic;
        private string detail = "هنوز داده‌ای دریافت نشده است";
        private int packets, chatEvents, accepted, dropped;
        public GsiFeed(string token) { this.token = token; }
        /// <summary>
        /// Null data or a missing key gives an empty string. Invariant culture keeps game times
        /// formatted with a dot, so they parse back and compare stably.
        /// </summary>
        internal static string Value(IDictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// An array is used as is, and a single object with event_type becomes one item. Any other
        /// object yields its values; anything else returns null.
        /// </summary>
        internal static object[] EventEntries(object value)
        {
            object[] entries = value as object[];
            if (entries != null) return entries;
            IDictionary<string, object> container = value as IDictionary<string, object>;
            if (container == null) return null;
            if (container.ContainsKey("event_type")) return new[] { (object)container };
            return container.Values.ToArray();
        }

        /// <summary>
        /// Runs under sync from Accept, at most once every two seconds, overwriting
        /// gsi-diagnostic.json each time.
        /// </summary>
        private void WriteDiagnostic(IDictionary<string, object> root, DateTime now)
        {
            if ((now - lastDiagnostic).TotalSeconds < 2) return;
            lastDiagnostic = now;
            object events;
            root.TryGetValue("events", out events);
            object mapValue;
            root.TryGetValue("map", out mapValue);
            IDictionary<string, object> mapData = mapValue as IDictionary<string, object>;
            var shapes = new List<object>();
            foreach (object item in (EventEntries(events) ?? new object[0]).Take(20))
            {
                IDictionary<string, object> source = item as IDictionary<string, object>;
                if (source == null) continue;
                var shape = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> pair in source)
                {
                    string text = Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Only event_type, game_time and channel_type are copied verbatim. Every other
                    // field, the message included, is reduced to type name, length and Cyrillic
                    // letter count.
                    shape[pair.Key] = pair.Key == "event_type" || pair.Key == "game_time" || pair.Key == "channel_type"
                        ? text
                        : "type=" + (pair.Value == null ? "null" : pair.Value.GetType().Name) + ", length=" + text.Length + ", Cyrillic=" + Regex.Matches(text, "[А-Яа-яЁё]").Count;
                }
                shapes.Add(shape);
            }
            // Status takes sync again; Monitor locks are re-entrant, so this call inside Accept's
            // lock does not block.
            var diagnostic = new Dictionary<string, object> {
                { "utc", now.ToString("o") },
                { "root_keys", root.Keys.ToArray() },
                { "map_game_time", Value(mapData, "game_time") },
                { "events_type", events == null ? "missing" : events.GetType().Name },
                { "event_shapes", shapes },
                { "status", Status }
            };
            try
            {
                Directory.CreateDirectory(SourceSettings.Folder);
                File.WriteAllText(Path.Combine(SourceSettings.Folder, "gsi-diagnostic.json"), new JavaScriptSerializer().Serialize(diagnostic), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns an HTTP-style code: 400 for unparseable JSON, a non-object root or a provider
        /// appid other than 570, and 403 for a mismatched auth token. Otherwise it returns 200,
        /// even with no usable events. Take and Status measure age against DateTime.UtcNow, so now
        /// should be UTC.
        /// </summary>
        internal int Accept(string json, DateTime now)
        {
            IDictionary<string, object> root;
            try
            {
                root = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 }.DeserializeObject(json) as IDictionary<string, object>;
            }
            catch (ArgumentException) { return 400; }
            catch (InvalidOperationException) { return 400; }
            if (root == null || !root.TryGetValue("auth", out object auth) || Value(auth as IDictionary<string, object>, "token") != token) return 403;
            if (!root.TryGetValue("provider", out object provider) || Value(provider as IDictionary<string, object>, "appid") != "570") return 400;
            lock (sync)
            {
                lastPacket = now; packets++;
                WriteDiagnostic(root, now);
                root.TryGetValue("map", out object mapValue);
                IDictionary<string, object> mapData = mapValue as IDictionary<string, object>;
                string nextMatch = Value(mapData, "matchid");
                // A new match id discards the previous match's dedupe history and pending
                // messages.
                if (nextMatch != match) { seen.Clear(); queue.Clear(); match = nextMatch; }
                bool hasTime = double.TryParse(Value(mapData, "game_time"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gsiTime);
                foreach (string expired in seen.Where(pair => (now - pair.Value).TotalSeconds > 120).Select(pair => pair.Key).ToArray()) seen.Remove(expired);
                if (!root.TryGetValue("events", out object events)) { detail = "اتصال برقرار است؛ بخش رویدادها هنوز ارسال نشده"; return 200; }
                object[] entries = EventEntries(events);
                if (entries == null) { detail = "اتصال برقرار است؛ قالب رویدادها قابل شناسایی نیست"; return 200; }
                var serialisedOccurrences = new Dictionary<string, int>();
                int visibleCount = 0;
                foreach (object item in entries.Take(512))
                {
                    IDictionary<string, object> source = item as IDictionary<string, object>;
                    if (Value(source, "event_type") != "chat_message") continue;
                    visibleCount++;
                    string text = Value(source, "message");
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 1000) continue;
                    if (!double.TryParse(Value(source, "game_time"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double eventTime))
                    {
                        detail = "رویداد چت بدون زمان معتبر دریافت شد";
                        continue;
                    }
                    // Applies only when the map game_time parsed. With a map time of 100, events
                    // at 84 (16 s old) or 106 (6 s ahead) are skipped, while 85 through 105 pass.
                    if (hasTime && (gsiTime - eventTime > 15 || eventTime - gsiTime > 5)) continue;
                    // Serialising the fields as a JSON array keeps separators inside the text from
                    // making two different events collide.
                    string stableText = new JavaScriptSerializer().Serialize(new[] { match, Value(source, "game_time"), Value(source, "player_id"), Value(source, "channel_type"), text });
                    int occurrence;
                    serialisedOccurrences.TryGetValue(stableText, out occurrence);
                    serialisedOccurrences[stableText] = occurrence + 1;
                    // The occurrence suffix counts identical messages in one packet separately, as
                    // :0 and :1. When the game resends the same list, both keys already exist and
                    // are skipped.
                    string key = stableText + ":" + occurrence;
                    if (seen.ContainsKey(key)) continue;
                    // At the cap, the entry with the oldest timestamp is evicted first.
                    if (seen.Count >= 2048) seen.Remove(seen.OrderBy(pair => pair.Value).First().Key);
                    seen[key] = now; chatEvents++;
                    // chatEvents counts every new chat message, but only lines with Cyrillic
                    // letters are queued.
                    if (!Regex.IsMatch(text, "[А-Яа-яЁё]")) continue;
                    text = Regex.Replace(text, "[\\x00-\\x1f\\x7f]", " ").Trim();
                    // The queue holds at most 20 lines; the oldest is dropped and counted.
                    if (queue.Count >= 20) { queue.Dequeue(); dropped++; }
                    queue.Enqueue(new GsiMessage { Text = text, Received = now }); accepted++;
                }
                // visibleCount includes chat events skipped above, so receipt is reported even
                // when nothing was queued.
                detail = visibleCount > 0 ? "رویداد چت دریافت شد" : "متصل؛ منتظر پیام چت بازیکنان";
            }
            return 200;
        }
        /// <summary>
        /// Messages older than 15 seconds are skipped and counted as dropped. Returns null once the
        /// queue is empty.
        /// </summary>
        public GsiMessage Take() { lock (sync) { while (queue.Count > 0) { var next = queue.Dequeue(); if ((DateTime.UtcNow - next.Received).TotalSeconds <= 15) return next; dropped++; } return null; } }
        /// <summary>
        /// Reports waiting before the first packet and disconnected after 12 seconds without one.
        /// Otherwise it gives the last detail with packet, chat, accepted and dropped counts.
        /// </summary>
        public string Status { get { lock (sync) { if (packets == 0) return "دریافت مستقیم: منتظر بازی؛ راه‌اندازی را انجام دهید و دوتا را با ‎-gamestateintegration‎ باز کنید."; if ((DateTime.UtcNow - lastPacket).TotalSeconds > 12) return "دریافت مستقیم: ارتباط با بازی قطع شده؛ منتظر اتصال مجدد."; return "دریافت مستقیم: " + detail + " — بسته: " + packets + " | چت: " + chatEvents + " | روسی جدید: " + accepted + " | حذف از صف: " + dropped; } } }
    }
}
