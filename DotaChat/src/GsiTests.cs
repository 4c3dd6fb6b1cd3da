/*
 * Exercises the game state integration path in three stages, each throwing on the first failed
 * check and adding a PASS line to the log on success. First, JSON packets shaped like the game's
 * chat events go straight into a GsiFeed. Next, requests are sent over real loopback sockets to a
 * GsiServer. Last, SourceSettings.Install is checked for the config it writes and for its backup
 * behaviour. Run calls these stages in that order, and each feed check depends on the queue and
 * deduplication state left by the checks before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DotaChat {
    static class GsiTests {
        static void Assert(bool value, string description) { if (!value) throw new Exception("FAIL GSI: " + description); }
        /// <summary>
        /// Builds one chat event with the channel type fixed at 1; game_time here is compared by
        /// the feed against the packet's map time.
        /// </summary>
        internal static Dictionary<string, object> Chat(string text, int time, int player) { return new Dictionary<string, object>{{"event_type","chat_message"},{"message",text},{"game_time",time},{"player_id",player},{"channel_type",1}}; }
        internal static string Packet(string token, string match, int time, params object[] events) {
            // The appid is serialized as the bare number 570, which is why the check for other
            // games can swap it to 730 with a plain text replace.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"auth", new Dictionary<string, object>{{"token", token}}}, {"provider", new Dictionary<string, object>{{"appid", 570}}}, {"map", new Dictionary<string, object>{{"matchid", match}, {"game_time", time}}}, {"events", events} });
        }

        public static async Task Run(List<string> log) {
            // The token is random on each run, and one feed instance is shared by every parser
            // check, so reordering these asserts changes what Take returns.
            string token = Guid.NewGuid().ToString("N"); var feed = new GsiFeed(token); var now = DateTime.UtcNow;
            Assert(feed.Accept("not json", now) == 400, "Malformed JSON");
            Assert(feed.Accept(Packet("wrong", "a", 100, Chat("Привет", 100, 0)), now) == 403 && feed.Take() == null, "Wrong token must not queue text");
            Assert(feed.Accept(Packet(token, "a", 100).Replace("570", "730"), now) == 400, "Reject other games");
            // The event at game time 70 is 30 seconds older than the packet's map time of 100 and
            // is expected to be dropped, as is the English message.
            var accepted = Packet(token, "a", 100, Chat("да", 100, 0), Chat("Привет: команда", 100, 1), Chat("Hello", 100, 2), Chat("Старое", 70, 3));
            Assert(feed.Accept(accepted, now) == 200, "Valid event packet");
            Assert(feed.Take().Text == "да", "Short genuine Russian text should translate");
            Assert(feed.Take().Text == "Привет: команда", "Keep full message including colon");
            Assert(feed.Take() == null, "English and stale messages ignored");
            // The identical snapshot is resent, so every event in it has already been seen and
            // nothing new should be queued.
            feed.Accept(accepted, now); Assert(feed.Take() == null, "Repeated GSI snapshots deduplicate");
            feed.Accept(Packet(token, "a", 101, Chat("да", 101, 0), Chat("да", 101, 1)), now);
            Assert(feed.Take()!=null && feed.Take()!=null && feed.Take()==null, "Same words from different players/times survive");
            feed.Accept(Packet(token, "b", 100, Chat("да", 100, 0)), now);
            Assert(feed.Take()!=null, "New match resets deduplication");
            // Two identical events in one packet must both queue, and resending the packet must
            // queue neither, so deduplication counts occurrences rather than keeping a set of seen
            // events.
            feed.Accept(Packet(token, "b", 101, Chat("да", 101, 0), Chat("да", 101, 0)), now);
            Assert(feed.Take()!=null && feed.Take()!=null, "Identical same-second events retain multiplicity");
            feed.Accept(Packet(token, "b", 101, Chat("да", 101, 0), Chat("да", 101, 0)), now);
            Assert(feed.Take()==null, "Multiplicity deduplicates on repeated snapshots");
            // Thirty distinct messages go in, but only 20 may come out, which checks that the
            // backlog is capped at 20.
            for (int i=0;i<30;i++) feed.Accept(Packet(token,"b",200+i,Chat("сообщение "+i,200+i,0)),now);
            int total=0; while(feed.Take()!=null) total++; Assert(total==20, "Bounded translation backlog");
            // Accepting with a clock 20 seconds behind makes the entry already too old when Take
            // runs with the real time.
            feed.Accept(Packet(token,"b",500,Chat("просрочено",500,0)),now.AddSeconds(-20)); Assert(feed.Take()==null, "Stale queue entries expire");
            // Replaces the events array with an object keyed by "0" to cover the second shape the
            // parser must accept.
            var objectEvents = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Packet(token,"c",10)); objectEvents["events"]=new Dictionary<string,object>{{"0",Chat("Помогите мне",10,0)}};
            feed.Accept(new JavaScriptSerializer().Serialize(objectEvents), now); Assert(feed.Take().Text == "Помогите мне", "Object-indexed events supported");
            log.Add("PASS GSI parser: auth, app ID, Unicode, short messages, colons, event deduplication, repeat messages, new match, bounded and expiring queue");

            int port;
            // Port 0 lets the server pick a free port, and that port is kept so the restart check
            // can bind the same one.
            using (var server = new GsiServer(token, 0)) {
                port = server.Port;
                // Seven-byte chunks split the two-byte UTF-8 Cyrillic characters across writes, so
                // the server must buffer the whole body before it decodes it.
                string response = await Send(port, Packet(token, "a", 1, Chat("Привет команда", 1, 0)), true);
                Assert(response.StartsWith("HTTP/1.1 200"), "Fragmented UTF-8 HTTP request accepted");
                var queued = server.Feed.Take(); Assert(queued != null && queued.Text == "Привет команда", "Real socket delivers exact Russian text");
                response = await Send(port, Packet("wrong", "a", 2, Chat("Привет", 2, 0)), false);
                Assert(response.StartsWith("HTTP/1.1 403") && server.Feed.Take() == null, "Network authentication enforced");
                // Declares a 999999-byte body but sends none, and expects a 413 reply at once
                // instead of the server waiting for the body.
                using (var client = new TcpClient()) { await client.ConnectAsync(IPAddress.Loopback, port); byte[] bytes = Encoding.ASCII.GetBytes("POST /gsi HTTP/1.1\r\nContent-Length: 999999\r\n\r\n"); await client.GetStream().WriteAsync(bytes,0,bytes.Length); var buffer=new byte[256]; int length=await client.GetStream().ReadAsync(buffer,0,buffer.Length); Assert(Encoding.ASCII.GetString(buffer,0,length).StartsWith("HTTP/1.1 413"), "Oversized body rejected without allocation"); }
                server.Check();
            }
            using (var restarted = new GsiServer(token, port)) {
                Assert((await Send(port, Packet(token, "a", 3), false)).StartsWith("HTTP/1.1 200"), "Listener can restart on same port");
                // Binding a second server to a port that is already held must throw
                // InvalidOperationException.
                bool refused = false; try { new GsiServer(token, port).Dispose(); } catch (InvalidOperationException) { refused = true; }
                Assert(refused, "A second listener on the same port is refused");
            }

            // The server is not in a using block because its Dispose is the call being timed. One
            // byte of a request is sent, and the 30 ms pause lets the server start reading before
            // it is stopped.
            var cancellable = new GsiServer(token,0); using(var idle=new TcpClient()) { await idle.ConnectAsync(IPAddress.Loopback,cancellable.Port); await idle.GetStream().WriteAsync(new byte[]{0x50},0,1); await Task.Delay(30); var stopwatch=Stopwatch.StartNew(); cancellable.Dispose(); Assert(stopwatch.ElapsedMilliseconds < 1500, "Stop cancels an incomplete request promptly"); }
            log.Add("PASS GSI HTTP: loopback socket, fragmented UTF-8, response before translation, bad auth, size limit, restart and cancellation");
            TestInstall(log);
        }
        static void TestInstall(List<string> log) {
            // Install also saves source.json in the user's settings folder, so that file is put back afterwards.
            string game = Path.Combine(Path.GetTempPath(), "dota-gsi-test-" + Guid.NewGuid().ToString("N")), saved = Path.Combine(SourceSettings.Folder, "source.json");
            byte[] previous = File.Exists(saved) ? File.ReadAllBytes(saved) : null;
            try {
                // Creates the minimal layout the install expects: game/dota plus an empty
                // game/bin/win64/dota2.exe.
                Directory.CreateDirectory(Path.Combine(game, "game", "dota")); Directory.CreateDirectory(Path.Combine(game, "game", "bin", "win64")); File.WriteAllText(Path.Combine(game, "game", "bin", "win64", "dota2.exe"), "");
                var settings = new SourceSettings { Mode = "gsi", GameFolder = game, Token = Guid.NewGuid().ToString("N") };
                string cfg = settings.Install(), content = File.ReadAllText(cfg);
                Assert(content.Contains("\"token\" \"" + settings.Token + "\"") && content.Contains("http://127.0.0.1:32147/gsi"), "Game config carries the token and port");
                // After the config is edited, a second install must leave exactly one .bak file
                // holding the edited text and restore the original content.
                File.WriteAllText(cfg, "edited"); settings.Install();
                string[] backups = Directory.GetFiles(Path.GetDirectoryName(cfg), "*.bak");
                Assert(backups.Length == 1 && File.ReadAllText(backups[0]) == "edited" && File.ReadAllText(cfg) == content, "Changed config backed up before it is replaced");
            } finally {
                // Puts back the user's previous source.json, or deletes it if none existed before
                // the test.
                if (previous != null) File.WriteAllBytes(saved, previous); else File.Delete(saved);
                Directory.Delete(game, true);
            }
            log.Add("PASS GSI setup: game config with token and port, backup of a changed config");
        }
        static async Task<string> Send(int port, string json, bool fragmented) {
            using (var client = new TcpClient()) {
                await client.ConnectAsync(IPAddress.Loopback, port);
                using (var stream = client.GetStream()) {
                    // Content-Length is the UTF-8 byte count, not the character count; for
                    // example, "да" is 4 bytes.
                    byte[] body = Encoding.UTF8.GetBytes(json); byte[] headers = Encoding.ASCII.GetBytes("POST /gsi HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    await stream.WriteAsync(headers,0,headers.Length); int chunk=fragmented?7:body.Length;
                    // With a 100-byte body and chunk 7, this makes 14 full writes and then one
                    // 2-byte write, sized by Math.Min.
                    for (int offset=0; offset<body.Length; offset += chunk) await stream.WriteAsync(body,offset,Math.Min(chunk,body.Length-offset));
                    // Reads until the server closes the connection, so it returns only once the
                    // server has ended the response; ASCII is enough to match the status line.
                    using (var response=new MemoryStream()){ await stream.CopyToAsync(response); return Encoding.ASCII.GetString(response.ToArray()); }
                }
            }
        }
    }
}
