/*
 * Connects two chat sources to the translator and the overlay, and lets the user choose between
 * them. The choice is saved at once as "gsi" or "ocr". Start creates one CancellationTokenSource
 * that the chosen path shares. Screen mode runs ReadScreen, an async loop of paired captures
 * passed through StableImage, Reader and MessageFilter. Direct mode starts a GsiServer and a 250
 * ms UI timer that calls Poll. Both paths translate every new message and give the overlay a whole
 * pass at once. Stop cancels the token and disposes the timer and the server. A test entry drives
 * both paths with generated input and writes a PASS/FAIL report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DotaChat {
    /// <summary>
    /// Joins the two ways of getting chat, screen reading and the game's direct feed, to the
    /// translator and the overlay, and opens the settings and help windows.
    /// </summary>
    internal sealed class MainWindow : Form {
        /// <summary>
        /// These labels name the radio buttons and are also passed to the overlay through Method,
        /// which picks one by direct.Checked.
        /// </summary>
        const string ScreenMethod = "پردازش تصویر", DirectMethod = "دریافت مستقیم";
        /// <summary>
        /// 0x312 is WM_HOTKEY. WndProc uses the id LockHotKey to tell F10 apart from other hot
        /// keys.
        /// </summary>
        const int WmHotKey = 0x312, LockHotKey = 1;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);
        readonly SourceSettings settings = SourceSettings.Load();
        readonly Translator translator = new Translator();
        readonly TranslationOverlay overlay = new TranslationOverlay();
        readonly RadioButton screen = new RadioButton { Text = ScreenMethod }, direct = new RadioButton { Text = DirectMethod };
        readonly CheckBox senders = new CheckBox { Text = "تشخیص نام فرستنده" }, visible = new CheckBox { Text = "نمایش کادر ترجمه", Checked = true };
        readonly Button start = Ui.Button("شروع ترجمه");
        readonly Label status = Ui.Label("", 25, 265, 510, 75, 10);
        /// <summary>
        /// Empty until a region is picked, and Start refuses screen mode while it stays empty.
        /// CheckPasses overwrites it with its test window.
        /// </summary>
        Rectangle region;
        /// <summary>
        /// Non-null exactly while a run is active, and the start button toggles on it.
        /// </summary>
        CancellationTokenSource run;
        GsiServer server;
        System.Windows.Forms.Timer poll;
        string Method { get { return direct.Checked ? DirectMethod : ScreenMethod; } }
        public MainWindow() {
            Ui.Style(this, "مترجم دوتا ۲", new Size(560, 490));
            Controls.Add(Ui.Label("ترجمهٔ چت روسی بازی به انگلیسی در کادری روی بازی", 25, 15, 510, 35, 13));
            Controls.Add(Ui.Label("روش دریافت چت:", 385, 65, 150, 30, 10));
            screen.SetBounds(215, 62, 160, 30); direct.SetBounds(25, 62, 180, 30); Controls.Add(screen); Controls.Add(direct);
            (settings.Mode == "gsi" ? direct : screen).Checked = true;
            // Only direct's handler saves, which is enough because checking either radio unchecks
            // the other, so this event fires on every switch.
            direct.CheckedChanged += delegate { settings.Mode = direct.Checked ? "gsi" : "ocr"; settings.Save(); };
            var pick = Ui.Button("انتخاب محدودهٔ چت"); pick.SetBounds(285, 105, 250, 40); Controls.Add(pick);
            pick.Click += delegate {
                // The overlay is hidden so it does not cover the chat while the region is drawn.
                overlay.SetSuppressed(true);
                // The region is replaced only on OK; a cancelled picker keeps the previous one.
                try { using (var picker = new RegionPicker()) if (picker.ShowDialog(this) == DialogResult.OK) { region = picker.SelectedRegion; status.Text = "محدودهٔ چت انتخاب شد: \u200E" + region.Width + "×" + region.Height + "\u200E"; } }
                finally { overlay.SetSuppressed(false); }
            };
            senders.SetBounds(25, 110, 250, 30); Controls.Add(senders);
            visible.SetBounds(285, 155, 250, 30); Controls.Add(visible);
            visible.CheckedChanged += delegate { overlay.SetRequestedVisible(visible.Checked); };
            start.SetBounds(25, 200, 510, 50); start.Font = Ui.Font(12); Controls.Add(start);
            start.Click += delegate { if (run != null) Stop(); else Start(); };
            Controls.Add(status);
            AddButton("رنگ و شفافیت کادر", 285, 350, () => new OverlaySettingsWindow(overlay));
            AddButton("راه‌اندازی دریافت مستقیم", 25, 350, () => new GsiSetupWindow(settings));
            AddButton("راهنمای نصب OCR روسی", 285, 400, () => new OcrHelpWindow());
            AddButton("پشتیبانی", 25, 400, () => new DeveloperWindow());
            Controls.Add(Ui.Label("قفل یا بازکردن کادر ترجمه، حتی داخل بازی: F10", 25, 450, 510, 30, 9));
        }
        void AddButton(string text, int x, int y, Func<Form> window) {
            var button = Ui.Button(text); button.SetBounds(x, y, 250, 40); Controls.Add(button);
            button.Click += delegate { using (var form = window()) form.ShowDialog(this); };
        }
        protected override void OnShown(EventArgs e) { base.OnShown(e); overlay.SetRequestedVisible(visible.Checked); }
        void Start() {
            if (screen.Checked && region.IsEmpty) { status.Text = "ابتدا محدودهٔ چت را انتخاب کنید."; return; }
            // The source is created before anything can throw, so the Stop in the catch finds run
            // set and disposes whatever part of the server or timer was made. The return there
            // skips the relabelling, so the button stays on start.
            run = new CancellationTokenSource();
            try {
                if (direct.Checked) {
                    server = new GsiServer(settings.Token, SourceSettings.Port);
                    // The token is copied into a local so each tick keeps its own run's token even
                    // after Stop sets run to null.
                    poll = new System.Windows.Forms.Timer { Interval = 250 }; var token = run.Token; poll.Tick += delegate { Poll(token); }; poll.Start();
                    status.Text = server.Feed.Status;
                } else { ReadScreen(new Reader { IncludeSender = senders.Checked }, run.Token); status.Text = "در حال خواندن چت از صفحه…"; }
            } catch (Exception x) { Stop(); status.Text = Ui.Error(x); return; }
            // The radios stay disabled while running, so Method reads the same at Stop as it did
            // at Start.
            start.Text = "توقف ترجمه"; screen.Enabled = direct.Enabled = false;
            overlay.SetTranslationState(true, Method);
        }
        void Stop() {
            if (run == null) return;
            // Cancelling first makes Task.Delay and Translate throw OperationCanceledException,
            // which both loops swallow. It also makes Fail ignore errors from this run that arrive
            // later.
            run.Cancel(); run = null;
            if (poll != null) { poll.Dispose(); poll = null; }
            // The field is cleared before disposing, so it never points at a server that has
            // already been disposed.
            var closing = server; server = null;
            // Dispose rethrows a fault of the server's loop; it is shown rather than thrown.
            if (closing != null) try { closing.Dispose(); } catch (Exception x) { status.Text = Ui.Error(x); }
            start.Text = "شروع ترجمه"; screen.Enabled = direct.Enabled = true;
            overlay.SetTranslationState(false, Method);
        }
        /// <summary>
        /// Each run has its own token, so a late error from a stopped loop neither stops a newer
        /// run nor overwrites its status.
        /// </summary>
        void Fail(Exception x, CancellationToken token) { if (!token.IsCancellationRequested) { Stop(); status.Text = Ui.Error(x); } }
        /// <summary>
        /// Runs on every timer tick. Check is called before Status is read, and Take is drained
        /// until it returns null. For example, two queued messages become one overlay entry, "Hello
        /// team.\nThanks.".
        /// </summary>
        async void Poll(CancellationToken token) {
            var current = server;
            try {
                current.Check(); status.Text = current.Feed.Status;
                // The overlay holds one message, so all that one poll takes goes in as one, a line each.
                var english = new List<string>();
                for (GsiMessage message; (message = current.Feed.Take()) != null;) english.Add(await translator.Translate(message.Text, token));
                if (english.Count > 0) overlay.Add(string.Join("\n", english));
            } catch (OperationCanceledException) { } catch (Exception x) { Fail(x, token); }
        }
        // Each pass is a pair of captures about 150 ms apart: text stays still between them while
        // the game behind it moves, which is what StableImage keeps.
        async void ReadScreen(Reader reader, CancellationToken token) {
            // Created once per run and kept across passes, so whatever the filter remembers
            // carries from one pass to the next.
            var filter = new MessageFilter { RequireSender = reader.IncludeSender };
            try {
                // A fresh StableImage each pass means every comparison covers only that pass's own
                // two captures. The using on reader disposes it when cancellation or an error ends
                // the loop.
                using (reader) while (true) using (var stability = new StableImage()) {
                    using (var first = CaptureRegion()) stability.Seed(first);
                    await Task.Delay(150, token);
                    List<string> lines;
                    // Prepare uses the first capture that Seed stored. Its output and TextMask go
                    // to the reader, and the filter returns the lines it treats as new.
                    using (var second = CaptureRegion()) using (var prepared = stability.Prepare(second)) lines = filter.NewLines(await reader.ReadChat(prepared, stability.TextMask));
                    var shown = new List<string>();
                    foreach (string line in lines) {
                        // Only the message is translated; the sender's name stays as it was read.
                        int colon = line.IndexOf(':');
                        // For "Петя: Помогите мне", colon is 4, so the line is shown as "Петя: "
                        // followed by the translation of the body. A line whose colon is at 0, or
                        // that has none, shows only the translation.
                        string english = await translator.Translate(MessageFilter.MessageBody(line), token);
                        shown.Add(colon > 0 ? line.Substring(0, colon).Trim() + ": " + english : english);
                    }
                    // Every new line of the pass is shown together; the next pass replaces them.
                    if (shown.Count > 0) overlay.Add(string.Join("\n", shown));
                }
            } catch (OperationCanceledException) { } catch (Exception x) { Fail(x, token); }
        }
        /// <summary>
        /// The region must be non-empty, because a zero-sized Bitmap throws; Start checks this in
        /// screen mode. The caller owns and disposes the bitmap.
        /// </summary>
        Bitmap CaptureRegion() { var bitmap = new Bitmap(region.Width, region.Height); using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(region.Location, Point.Empty, region.Size); return bitmap; }
        // F10 is a global hot key so that it works while the game has focus.
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RegisterHotKey(Handle, LockHotKey, 0, (uint)Keys.F10); }
        /// <summary>
        /// Unregistering happens before base so that Handle is still the window the key was
        /// registered on.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { UnregisterHotKey(Handle, LockHotKey); base.OnHandleDestroyed(e); }
        /// <summary>
        /// Each F10 press flips the lock, and the message still goes on to base.
        /// </summary>
        protected override void WndProc(ref Message m) { if (m.Msg == WmHotKey && m.WParam.ToInt32() == LockHotKey) overlay.SetLocked(!overlay.IsLocked); base.WndProc(ref m); }
        /// <summary>
        /// Stop runs first so the loops and the server end before the overlay and translator they
        /// use are disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { Stop(); overlay.Dispose(); translator.Dispose(); base.OnFormClosed(e); }
        /// <summary>
        /// For --ui-test: one message through the real overlay, checked while shown and after its
        /// eight-second lifetime, and a copy button's label after two quick clicks; then the window
        /// closes so the run ends by itself.
        /// </summary>
        internal void BeginOverlaySmoke() {
            var report = new List<string>();
            Action<bool, string> check = (passed, name) => report.Add((passed ? "PASS " : "FAIL ") + name);
            overlay.Add("Kitty-kitty, meow-meow. Kitty-kitty, me-me-meow.");
            // Checked right after Add, while the message's eight-second lifetime has just begun.
            check(overlay.HasDisplayedMessage, "message displayed"); check(overlay.ExpiryRunning, "expiry timer running");
            using (var image = overlay.Snapshot()) image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay-test.png"), System.Drawing.Imaging.ImageFormat.Png);
            // Two quick copies start two 1500 ms restore timers. The second copy finds the Tag
            // set, so both timers restore the original label, and by the 8.5 s check both have
            // fired.
            var copy = Ui.Button("کپی دستور"); Ui.Copy("test", copy); Ui.Copy("test", copy);
            // 8500 ms is the eight-second lifetime plus half a second of margin.
            var wait = new System.Windows.Forms.Timer { Interval = 8500 };
            wait.Tick += async delegate {
                // Disposed first so this tick cannot fire again while CheckPasses is awaited.
                wait.Dispose();
                check(copy.Text == "کپی دستور", "copy button clicked twice gets its label back"); copy.Dispose();
                check(!overlay.HasDisplayedMessage, "message gone after eight seconds"); check(!overlay.ExpiryRunning, "expiry timer stopped");
                await CheckPasses(check);
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay-test.txt"), report);
                // Closing ends the run; OnFormClosed then stops everything and disposes the
                // overlay and translator.
                Close();
            };
            wait.Start();
        }
        // A screen pass and a poll of the direct feed that each bring two new lines must show both together.
        async Task CheckPasses(Action<bool, string> check) {
            // A borderless 640×110 window with two Russian chat lines is placed 20 pixels inside
            // the bottom-right of the work area (660−640 and 130−110).
            using (var picture = new Bitmap(640, 110)) using (var g = Graphics.FromImage(picture)) using (var font = new Font("DejaVu Sans", 18))
            using (var chat = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(Screen.PrimaryScreen.WorkingArea.Right - 660, Screen.PrimaryScreen.WorkingArea.Bottom - 130, 640, 110), BackgroundImage = picture, ShowInTaskbar = false }) {
                g.Clear(Color.FromArgb(20, 24, 30)); g.DrawString("Петя: Помогите мне\nОля: Защищайте башню", font, Brushes.White, 10, 20);
                // Refresh paints the picture before the first capture, and region is pointed at
                // the window so ReadScreen reads it.
                chat.Show(); chat.Refresh(); region = chat.Bounds;
                using (var reading = new CancellationTokenSource()) {
                    ReadScreen(new Reader { IncludeSender = true }, reading.Token);
                    // Waits at most 150 × 200 ms, that is 30 seconds, for the overlay to show
                    // anything.
                    for (int i = 0; i < 150 && !overlay.HasDisplayedMessage; i++) await Task.Delay(200);
                    reading.Cancel();
                }
                check(Shows("Петя: Help me.\nОля: Defend the tower."), "screen reading: both new lines of a pass shown together");
            }
            // Port 0 is passed here instead of SourceSettings.Port. The field is set because Poll
            // reads the server from it.
            using (server = new GsiServer(settings.Token, 0)) {
                // The packet goes straight into the feed with Accept, so the network is not
                // involved.
                server.Feed.Accept(GsiTests.Packet(settings.Token, "ui-test", 1, GsiTests.Chat("Привет команда", 1, 0), GsiTests.Chat("Спасибо", 1, 1)), DateTime.UtcNow);
                // Poll is async void and cannot be awaited, so the 500 ms delay gives it time to
                // translate and add its text.
                Poll(CancellationToken.None); await Task.Delay(500);
                check(Shows("Hello team.\nThanks."), "direct feed: both messages of a poll shown together");
            }
            // The using has already disposed the server; clearing the field keeps it from pointing
            // at that disposed server.
            server = null;
        }
        // The overlay shows text exactly when its picture matches the one it draws after being given that text.
        bool Shows(string text) {
            // Compares pixel by pixel the current picture against the one drawn after Add(text).
            // This also replaces the overlay's message and restarts its lifetime.
            using (var shown = overlay.Snapshot()) {
                overlay.Add(text);
                using (var expected = overlay.Snapshot()) for (int y = 0; y < shown.Height; y++) for (int x = 0; x < shown.Width; x++) if (shown.GetPixel(x, y) != expected.GetPixel(x, y)) return false;
            }
            return true;
        }
    }
}
