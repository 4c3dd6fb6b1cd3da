/*
 * Runs a minimal HTTP/1.x endpoint on the loopback address for POST /gsi requests, plus a form
 * that stores a game folder and shows a launch option to copy. GsiServer binds in its constructor
 * and starts a background accept loop that serves one connection at a time, each under a
 * two-second deadline. Handle reads and checks the header, reads exactly Content-Length bytes,
 * decodes them as strict UTF-8 and passes the text to Feed.Accept, whose return value becomes the
 * response status. Check reports a loop failure to the caller, and Dispose stops the loop and
 * waits for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Microsoft.Win32;

namespace DotaChat {
    internal sealed class GsiServer : IDisposable {
        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        public readonly GsiFeed Feed;
        private readonly Task loop;
        /// <summary>
        /// This reads the bound endpoint, so passing port 0 gives the port the system actually
        /// chose.
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        public GsiServer(string token, int port) {
            Feed = new GsiFeed(token);
            listener = new TcpListener(IPAddress.Loopback, port);
            // Exclusive use makes a second instance fail to bind instead of sharing the port. Linux
            // refuses a second listener by default, and there the option would also refuse a restart
            // while the last connections linger in TIME_WAIT.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) listener.Server.ExclusiveAddressUse = true;
            // The backlog is 4 pending connections. The token source is disposed here because the
            // caller never receives the half-built object.
            try { listener.Start(4); }
            catch (SocketException) { stop.Dispose(); throw new InvalidOperationException("درگاه اتصال اشغال است؛ نسخه‌های دیگر مترجم را ببندید و دوباره شروع کنید."); }
            loop = Task.Run(() => Run());
        }
        async Task Run() {
            // Stopping the listener makes the pending accept throw; that ends the loop quietly
            // only after a stop request, and otherwise faults the task for Check.
            try { while (!stop.IsCancellationRequested) {
                var c = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                // Connections are handled one after another, so the next accept waits until this
                // one finishes or times out.
                using (c) using (var src = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                    src.CancelAfter(2000);
                    // When the linked token fires, after 2000 ms or on stop, closing the client
                    // breaks pending reads and writes; those errors are swallowed below so one
                    // slow peer cannot end the loop.
                    var timeout = src.Token.Register(c.Close);
                    try { await Handle(c).ConfigureAwait(false); } catch (IOException) {} catch (SocketException) {} catch (ObjectDisposedException) {}
                    finally { timeout.Dispose(); }
                }
            }} catch (SocketException) { if (!stop.IsCancellationRequested) throw; }
              catch (ObjectDisposedException) { if (!stop.IsCancellationRequested) throw; }
        }
        async Task Handle(TcpClient client) { using (var s = client.GetStream()) {
            var head = new List<byte>(); var b=new byte[1];
            // Reading one byte at a time consumes nothing past the blank line that ends the
            // header. The loop stops at CR LF CR LF or at 8192 bytes, and returns without a reply
            // if the peer closes first.
            while (head.Count<8192) { if (await s.ReadAsync(b,0,1).ConfigureAwait(false)==0) return; head.Add(b[0]); int n=head.Count; if (n>=4 && head[n-4]==13 && head[n-3]==10 && head[n-2]==13 && head[n-1]==10) break; }
            if (head.Count >= 8192) { await Reply(s,413).ConfigureAwait(false); return; }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] {"\r\n"}, StringSplitOptions.None);
            // Only this exact request line is accepted, so a query string, another path or another
            // method gets 400.
            if (lines[0]!="POST /gsi HTTP/1.1" && lines[0]!="POST /gsi HTTP/1.0") { await Reply(s,400).ConfigureAwait(false); return; }
            int length=-1;
            foreach (string line in lines.Skip(1)) {
                int colon=line.IndexOf(':'); if (colon<0) continue;
                string name=line.Substring(0,colon).Trim(), value=line.Substring(colon+1).Trim();
                if (name.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase)) { await Reply(s,400).ConfigureAwait(false); return; }
                // A second Content-Length, a non-integer or a value below 1 is rejected. If the
                // header is absent, length stays -1.
                if (name.Equals("Content-Length",StringComparison.OrdinalIgnoreCase) && (length>=0 || !int.TryParse(value,out length) || length<1)) { await Reply(s,400).ConfigureAwait(false); return; }
            }
            // A missing length (-1) also ends up here as 413, as does a body over 262144 bytes.
            if (length<1 || length>262144) { await Reply(s,413).ConfigureAwait(false); return; }
            // The whole line must match, so "Expect:100-continue" without the space gets no
            // interim reply.
            if (lines.Any(line=>line.Equals("Expect: 100-continue",StringComparison.OrdinalIgnoreCase))) {
                byte[] resume=Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); await s.WriteAsync(resume,0,resume.Length).ConfigureAwait(false);
            }
            var body=new byte[length]; int offset=0;
            // ReadAsync may return fewer bytes than requested, so reads accumulate until length is
            // reached; a close partway through the body drops the request without a reply.
            while (offset<length) { int n=await s.ReadAsync(body,offset,length-offset).ConfigureAwait(false); if (n==0) return; offset+=n; }
            int status;
            // The decoder throws on invalid bytes, so malformed UTF-8 becomes 400 instead of
            // replacement characters.
            try { status = Feed.Accept(new UTF8Encoding(false,true).GetString(body), DateTime.UtcNow); }
            catch (DecoderFallbackException) { status=400; }
            await Reply(s,status).ConfigureAwait(false);
        }}
        /// <summary>
        /// Every non-200 code gets the reason "Error"; for example, 413 gives "HTTP/1.1 413 Error".
        /// </summary>
        static Task Reply(NetworkStream stream,int code) { byte[] r=Encoding.ASCII.GetBytes("HTTP/1.1 "+code+(code==200?" OK":" Error")+"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return stream.WriteAsync(r,0,r.Length); }
        public void Check() { if (loop.IsFaulted) throw new InvalidOperationException("دریافت مستقیم متوقف شد؛ دوباره شروع کنید.", loop.Exception); }
        /// <summary>
        /// Cancelling first makes the loop treat the exceptions caused by Stop as shutdown. Waiting
        /// then rethrows only an unexpected failure, and the token source is disposed either way.
        /// </summary>
        public void Dispose() { stop.Cancel(); listener.Stop(); try { loop.GetAwaiter().GetResult(); } finally { stop.Dispose(); } }
    }

    internal sealed class GsiSetupWindow : Form {
        public GsiSetupWindow(SourceSettings settings) {
            Ui.Style(this,"راه‌اندازی دریافت مستقیم چت",new Size(820,520));
            Controls.Add(Ui.Label("۱. پوشهٔ نصب بازی (dota 2 beta) را انتخاب کنید.",25,20,770,35,11));
            var path=new TextBox{Text=settings.GameFolder,RightToLeft=RightToLeft.No,Font=Ui.Font(10)}; path.SetBounds(170,70,625,30); Controls.Add(path);
            var pick=Ui.Button("انتخاب پوشه"); pick.SetBounds(25,65,130,40); Controls.Add(pick);
            pick.Click+=(s,e)=>{ using (var d=new FolderBrowserDialog{Description="پوشهٔ dota 2 beta را انتخاب کنید",SelectedPath=path.Text}) if (d.ShowDialog(this)==DialogResult.OK) path.Text=d.SelectedPath; };
            var install=Ui.Button("۲. نصب / به‌روزرسانی تنظیمات اتصال"); install.SetBounds(25,120,770,42); Controls.Add(install);
            var feedback=Ui.Label("",25,170,770,60,10); Controls.Add(feedback);
            // The trimmed folder is stored before Install runs, so it stays updated even if
            // Install throws.
            install.Click+=(s,e)=>{ try { settings.GameFolder=path.Text.Trim(); settings.Install(); feedback.Text="تنظیمات نصب شد. حالا مرحلهٔ ۳ را انجام دهید و بازی را کاملاً ببندید و دوباره باز کنید."; }
                catch (UnauthorizedAccessException) { feedback.Text="اجازهٔ نوشتن در پوشهٔ بازی نیست؛ برای نصب تنظیمات، برنامه را با Run as administrator باز کنید."; }
                catch (Exception x) { feedback.Text=Ui.Error(x); } };
            Controls.Add(Ui.Label("۳. در Steam روی Dota 2 راست‌کلیک کنید: Properties ← General ← Launch Options\nگزینهٔ زیر را به گزینه‌های موجود اضافه کنید؛ گزینه‌های قبلی را پاک نکنید.",25,245,770,65,10));
            var launch=new TextBox{Text="-gamestateintegration",ReadOnly=true,RightToLeft=RightToLeft.No,Font=Ui.Font(11)}; launch.SetBounds(235,320,560,32); Controls.Add(launch);
            var copy=Ui.Button("کپی گزینه"); copy.SetBounds(25,315,190,40); copy.Click+=(s,e)=>Ui.Copy(launch.Text,copy); Controls.Add(copy);
            Controls.Add(Ui.Label("۴. بازی را دوباره اجرا کنید؛ در پنجرهٔ اصلی روش دریافت مستقیم را انتخاب و شروع را بزنید.\nدریافت روی همین رایانه است؛ OCR و انتخاب محدوده لازم نیست. ترجمه آفلاین می‌ماند.\nمتصل‌شدن با دریافت چت فرق دارد: شمارندهٔ «چت» باید با پیام بازیکنان افزایش یابد.",25,380,770,110,10));
        }
    }
}
