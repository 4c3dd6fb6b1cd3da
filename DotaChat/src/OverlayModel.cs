/*
 * Shows translated text in a borderless, always-on-top window, plus two dialogs that tune its
 * background colour and transparency. The window is drawn entirely from an offscreen bitmap pushed
 * through UpdateLayeredWindow. Add stores the text with a timestamp, grows the window to fit,
 * starts a 50 ms timer and repaints; the timer keeps repainting while the message fades and stops
 * once the message reports empty. Every change to lock, visibility, appearance or translation
 * status ends in Render, which rebuilds the whole image through Snapshot. Colour and transparency
 * live in an OverlayPreferences object, loaded from a JSON file when the overlay is created and
 * written back when the settings dialog closes.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DotaChat {
    /// <summary>
    /// Appearance settings persisted as JSON: BackgroundArgb holds the colour as a packed ARGB int,
    /// and Transparency holds a percentage from 0 (opaque background) to 100 (invisible
    /// background).
    /// </summary>
    internal sealed class OverlayPreferences {
        public int BackgroundArgb { get; set; }
        public int Transparency { get; set; }
        /// <summary>
        /// Load and Save both resolve the same file under the per-user local application data
        /// folder.
        /// </summary>
        static string SettingsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DotaChatTranslator", "overlay.json"); } }
        public OverlayPreferences() { BackgroundArgb = Color.FromArgb(15, 23, 34).ToArgb(); Transparency = 15; }
        /// <summary>
        /// Any failure while reading or parsing falls back to the constructor defaults, including a
        /// missing file, malformed JSON or a null result whose property access throws. Only
        /// Transparency is clamped to 0..100; BackgroundArgb is taken as stored.
        /// </summary>
        public static OverlayPreferences Load() {
            try {
                var preferences = new JavaScriptSerializer().Deserialize<OverlayPreferences>(File.ReadAllText(SettingsPath));
                preferences.Transparency = Math.Max(0, Math.Min(100, preferences.Transparency));
                return preferences;
            } catch { return new OverlayPreferences(); }
        }
        /// <summary>
        /// Creates the folder first so the first save can succeed; disk errors are not caught here,
        /// so callers must handle them.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(this));
        }
    }

    /// <summary>
    /// Because of the layered style, normal painting is bypassed and every visible pixel comes from
    /// Render, so anything that changes what should be shown has to call Render.
    /// </summary>
    internal sealed class TranslationOverlay : Form {
        readonly OverlayMessage message = new OverlayMessage();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can touch the window directly.
        /// </summary>
        readonly Timer expiry = new Timer { Interval = 50 };
        readonly OverlayPreferences preferences = OverlayPreferences.Load();
        /// <summary>
        /// requested and suppressed combine in UpdateVisibility (shown only when requested and not
        /// suppressed); rendering blocks a Render call from starting while another is in progress.
        /// </summary>
        bool locked, requested = true, suppressed, rendering;
        string translationMethod = "پردازش تصویر";
        public TranslationOverlay() {
            Text = "ترجمهٔ انگلیسی — قفل کادر با F10"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Location = new Point(30, 70); Size = new Size(560, 220); MinimumSize = new Size(340, 140); TopMost = true; ShowInTaskbar = false; Icon = Ui.AppIcon();
            // Once the message reports empty, the timer stops and one last repaint clears the
            // text. While the fade value is below 1, each tick repaints so the text alpha keeps
            // changing; other ticks do nothing.
            expiry.Tick += delegate { if (message.At(Now).Length == 0) { expiry.Stop(); UpdateVisibility(); Render(); } else if (message.Fade(Now) < 1) Render(); };
        }
        /// <summary>
        /// Monotonic time in seconds from the high-resolution counter, the single clock used both
        /// when a message is set and when it is read.
        /// </summary>
        static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window); [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc); [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc); [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr value); [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr value);
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct NativePoint { public int X, Y; public NativePoint(int x, int y) { X = x; Y = y; } }
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct NativeSize { public int Width, Height; public NativeSize(int w, int h) { Width = w; Height = h; } }
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct Blend { public byte Operation, Flags, ConstantAlpha, Format; }
        [DllImport("user32.dll", SetLastError = true)] static extern bool UpdateLayeredWindow(IntPtr window, IntPtr targetDc, ref NativePoint position, ref NativeSize size, IntPtr sourceDc, ref NativePoint source, int colorKey, ref Blend blend, int flags);
        /// <summary>
        /// Display affinity needs a handle, and SetLocked recreates the handle, so setting it here
        /// reapplies it to every new handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SetWindowDisplayAffinity(Handle, 17u); }
        internal bool TranslationActive { get; private set; }
        internal string TranslationMethod { get { return translationMethod; } }
        /// <summary>
        /// Returns early when nothing changed, avoiding a full repaint.
        /// </summary>
        public void SetTranslationState(bool active, string method) {
            if (TranslationActive == active && translationMethod == method) return;
            TranslationActive = active; translationMethod = method; Render();
        }
        protected override void OnShown(EventArgs e) { base.OnShown(e); Render(); }
        /// <summary>
        /// A resize changes TextArea, so the current message is refitted before repainting. Fit
        /// only grows the height when the text needs more room, so the size change it may cause
        /// finds the text already fitting.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (message != null) { if (message.At(Now).Length > 0) Fit(message.At(Now)); Render(); } }
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); if (message != null) Render(); }
        public Color BackgroundColor { get { return Color.FromArgb(preferences.BackgroundArgb); } }
        public int BackgroundTransparency { get { return preferences.Transparency; } }
        protected override void WndProc(ref Message m) {
            // Only while unlocked, the hit test answers two zones: the 22 px square at the
            // bottom-right becomes a resize grip, and the top 62 px (status strip plus guide
            // strip) becomes a caption so the borderless window can be dragged. LParam packs
            // screen X in the low word and Y in the high word; the short casts keep negative
            // coordinates on monitors left of or above the primary.
            const int WmNcHitTest = 132, Caption = 2, ResizeBottomRight = 17; if (m.Msg == WmNcHitTest && !locked) { long l = m.LParam.ToInt64(); var p = PointToClient(new Point((short)(l & 0xffff), (short)((l >> 16) & 0xffff))); if (p.X >= Width - 22 && p.Y >= Height - 22) m.Result = new IntPtr(ResizeBottomRight); else if (p.Y < 62) m.Result = new IntPtr(Caption); else { base.WndProc(ref m); return; } return; } base.WndProc(ref m);
        }
        /// <summary>
        /// These extended styles are read only when a handle is created, and locked adds one more
        /// bit, which is why SetLocked must recreate the handle.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x80000 | 0x80; if (locked) cp.ExStyle |= 0x20; return cp; } }
        public bool IsLocked { get { return locked; } }
        /// <summary>
        /// Recreating the handle applies the new CreateParams, and the repaint afterwards pushes an
        /// image to the new handle.
        /// </summary>
        public void SetLocked(bool value) { locked = value; if (IsHandleCreated) RecreateHandle(); UpdateVisibility(); Render(); }
        public void SetRequestedVisible(bool value) { requested = value; UpdateVisibility(); Render(); }
        public void SetSuppressed(bool value) { suppressed = value; UpdateVisibility(); Render(); }
        /// <summary>
        /// Show and Hide run only on an actual change. Render skips hidden windows, so hiding also
        /// stops repaints.
        /// </summary>
        void UpdateVisibility() { bool shouldShow = requested && !suppressed; if (shouldShow && !Visible) Show(); else if (!shouldShow && Visible) Hide(); }
        /// <summary>
        /// Rebuilding the colour from R, G and B discards its alpha, so see-through depends only on
        /// the separate percentage. Nothing reaches disk until SaveAppearance.
        /// </summary>
        public void SetAppearance(Color color, int transparency) {
            preferences.BackgroundArgb = Color.FromArgb(color.R, color.G, color.B).ToArgb();
            preferences.Transparency = Math.Max(0, Math.Min(100, transparency));
            Render();
        }
        public void SaveAppearance() { preferences.Save(); }
        /// <summary>
        /// Replaces any current message and restarts its clock. Fit runs before the repaint so the
        /// window is already tall enough; UpdateVisibility still respects a hide request or
        /// suppression.
        /// </summary>
        public void Add(string text) { message.Set(text, Now); Fit(text); expiry.Start(); UpdateVisibility(); Render(); }
        /// <summary>
        /// Inset 16 px left and right, starting at y = 70 below the status and guide strips, with
        /// 16 px at the bottom, and never below 1×1. For example, a 560×220 client area gives a
        /// rectangle at 16, 70 sized 528×134.
        /// </summary>
        Rectangle TextArea { get { return new Rectangle(16, 70, Math.Max(1, ClientSize.Width - 32), Math.Max(1, ClientSize.Height - 86)); } }
        static Font MessageFont(float size) { return Ui.Font(size); }
        static SizeF Measure(Graphics g, string text, Font font, int width) { using (var format = new StringFormat { Trimming = StringTrimming.None }) return g.MeasureString(text, font, width, format); }
        void Fit(string text) {
            // Uses the working area of the screen the window is on, so growth is capped per
            // monitor.
            var work = Screen.FromControl(this).WorkingArea;
            using (var bitmap = new Bitmap(1, 1)) using (var g = Graphics.FromImage(bitmap)) using (var font = MessageFont(14)) {
                // The 90px allowance matches the chrome around TextArea: a 70px top and a 16px
                // bottom margin, plus a little spare. The window only grows, capped at the
                // working-area height minus 40 but never below the minimum height.
                int needed = (int)Math.Ceiling(Measure(g, text, font, TextArea.Width).Height) + 90;
                if (needed > Height) Height = Math.Min(needed, Math.Max(MinimumSize.Height, work.Height - 40));
            }
            // After growing, moves the window up so its bottom stays inside the working area. The
            // top check runs second, so if the window is too tall for both, its top edge stays
            // visible.
            if (Bottom > work.Bottom) Top = work.Bottom - Height; if (Top < work.Top) Top = work.Top;
        }
        /// <summary>
        /// Tries 14 pt down to 7 pt in 0.5 pt steps (15 sizes) and returns the largest size whose
        /// wrapped height fits TextArea. If none fits it still returns 7, and Snapshot clips the
        /// excess.
        /// </summary>
        float FontSize(Graphics graphics, string text) { for (float size = 14; size >= 7; size -= 0.5f) using (var font = MessageFont(size)) if (Measure(graphics, text, font, TextArea.Width).Height <= TextArea.Height) return size; return 7; }
        /// <summary>
        /// Grows the window first, then checks the text at the size FontSize picks; false means
        /// even 7 pt overflows and part of the text would be clipped.
        /// </summary>
        internal bool TextFits(string text) { Fit(text); using (var bitmap = new Bitmap(1, 1)) using (var graphics = Graphics.FromImage(bitmap)) using (var font = MessageFont(FontSize(graphics, text))) return Measure(graphics, text, font, TextArea.Width).Height <= TextArea.Height; }
        internal bool HasDisplayedMessage { get { return message.At(Now).Length > 0; } }
        internal bool ExpiryRunning { get { return expiry.Enabled; } }
        public Bitmap Snapshot() {
            // Rebuilt at client size with an alpha channel on every call, so areas left undrawn
            // stay fully transparent.
            var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bitmap)) {
                string text = message.At(Now);
                float opacity = text.Length == 0 ? 1 : message.Fade(Now);
                // Percentage to alpha: 255 × (100 − T) / 100, rounded. The default 15 gives 255 ×
                // 85 / 100 = 216.75, which rounds to 217; 0 gives 255 and 100 gives 0.
                int backgroundAlpha = (int)Math.Round(255 * (100 - BackgroundTransparency) / 100.0);
                using (var background = new SolidBrush(Color.FromArgb(backgroundAlpha, BackgroundColor))) g.FillRectangle(background, ClientRectangle);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The 280×32 status strip at the top-right is drawn locked or not, showing on/off
                // in green or red next to the current translation method.
                using (var status = new SolidBrush(Color.FromArgb(245, 12, 17, 23))) g.FillRectangle(status, Width - 280, 0, 280, 32);
                using (var statusFont = Ui.Font(10))
                using (var indicator = new SolidBrush(TranslationActive ? Color.FromArgb(75, 235, 125) : Color.FromArgb(255, 95, 95)))
                using (var statusFormat = new StringFormat { FormatFlags = StringFormatFlags.DirectionRightToLeft, Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center }) {
                    g.DrawString(TranslationActive ? "روشن" : "خاموش", statusFont, indicator, new RectangleF(Width - 72, 0, 62, 32), statusFormat);
                    g.DrawString("| " + translationMethod, statusFont, Brushes.White, new RectangleF(Width - 274, 0, 200, 32), statusFormat);
                }
                // The guide strip and resize grip appear only while unlocked, matching the zones
                // WndProc answers only then.
                if (!locked) {
                    using (var guide = new SolidBrush(Color.FromArgb(235, 27, 37, 50))) g.FillRectangle(guide, 0, 34, Width, 28);
                    using (var font = Ui.Font(9)) using (var format = new StringFormat { FormatFlags = StringFormatFlags.DirectionRightToLeft, Alignment = StringAlignment.Near }) g.DrawString("جابه\u200Cجایی: کشیدن نوار  |  قفل / بازکردن: F10", font, Brushes.White, new RectangleF(10, 37, Width - 20, 24), format);
                    using (var grip = new Pen(Color.FromArgb(200, Color.Silver))) { g.DrawLine(grip, Width - 17, Height - 5, Width - 5, Height - 17); g.DrawLine(grip, Width - 10, Height - 5, Width - 5, Height - 10); }
                }
                if (text.Length > 0) {
                    // Clipping keeps an overflow at the 7 pt minimum off the status strip and
                    // margins; the text alpha is 255 × fade, truncated.
                    g.SetClip(TextArea);
                    using (var font = MessageFont(FontSize(g, text))) using (var brush = new SolidBrush(Color.FromArgb((int)(255 * opacity), Color.White))) using (var format = new StringFormat { Trimming = StringTrimming.None }) g.DrawString(text, font, brush, TextArea, format);
                } else if (!locked) {
                    using (var font = Ui.Font(10)) using (var format = new StringFormat { FormatFlags = StringFormatFlags.DirectionRightToLeft }) g.DrawString("منتظر پیام جدید…\nهر ترجمه پس از ۸ ثانیه محو می\u200Cشود.", font, Brushes.White, TextArea, format);
                }
            }
            return bitmap;
        }
        /// <summary>
        /// Pushes a fresh Snapshot to the screen in one UpdateLayeredWindow call at the window's
        /// current position and size. It does nothing without a handle, while hidden, or during
        /// another render.
        /// </summary>
        void Render() {
            if (!IsHandleCreated || !Visible || rendering) return;
            rendering = true;
            try {
                using (var bitmap = Snapshot()) {
                    // A memory DC with a GDI copy of the bitmap selected is the source. The
                    // finally block reselects the old bitmap before deleting the copy, then frees
                    // both DCs.
                    IntPtr screen = GetDC(IntPtr.Zero), dc = CreateCompatibleDC(screen), hBitmap = bitmap.GetHbitmap(Color.FromArgb(0)), oldBitmap = SelectObject(dc, hBitmap);
                    try {
                        var position = new NativePoint(Left, Top); var size = new NativeSize(Width, Height); var source = new NativePoint(0, 0);
                        var blend = new Blend { Operation = 0, Flags = 0, ConstantAlpha = 255, Format = 1 };
                        // A failed update throws Win32Exception with the last error code; both
                        // finally blocks still release the GDI objects and clear rendering.
                        if (!UpdateLayeredWindow(Handle, screen, ref position, ref size, dc, ref source, 0, ref blend, 2)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    } finally { SelectObject(dc, oldBitmap); DeleteObject(hBitmap); DeleteDC(dc); ReleaseDC(IntPtr.Zero, screen); }
                }
            } finally { rendering = false; }
        }
        /// <summary>
        /// Appears without taking focus from the foreground application.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Stops the timer on close so no tick repaints a closed window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { expiry.Stop(); base.OnFormClosed(e); }
        protected override void Dispose(bool disposing) { if (disposing) expiry.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// RGB picker whose three 0–255 sliders update the number labels, the swatch and the caller's
    /// preview callback on every change. The caller decides from DialogResult whether the colour is
    /// kept.
    /// </summary>
    internal sealed class LiveColorWindow : Form {
        readonly Action<Color> preview;
        readonly TrackBar[] channels = new TrackBar[3];
        readonly Label[] values = new Label[3];
        readonly Panel swatch = new Panel();
        public LiveColorWindow(Color initial, Action<Color> onPreview) {
            preview = onPreview;
            Ui.Style(this, "انتخاب رنگ با پیش\u200Cنمایش زنده", new Size(540, 340));
            Controls.Add(Ui.Label("با حرکت نوارها، رنگ کادر ترجمه همان لحظه تغییر می\u200Cکند.", 20, 12, 500, 44, 11));
            int[] initialChannels = { initial.R, initial.G, initial.B }; string[] names = {
                "قرمز",
                "سبز",
                "آبی"};
            for (int i = 0; i < 3; i++) {
                Controls.Add(Ui.Label(names[i], 435, 70 + i * 55, 85, 35, 11));
                // Value is set before the ValueChanged handlers are attached, so building the
                // dialog fires no preview.
                channels[i] = new TrackBar { Minimum = 0, Maximum = 255, TickFrequency = 32, Value = initialChannels[i], Bounds = new Rectangle(90, 70 + i * 55, 335, 45), RightToLeft = RightToLeft.No };
                values[i] = Ui.Label(initialChannels[i].ToString(), 20, 70 + i * 55, 65, 35, 11);
                Controls.Add(channels[i]); Controls.Add(values[i]);
            }
            swatch.Bounds = new Rectangle(20, 240, 500, 32); swatch.BackColor = initial; Controls.Add(swatch);
            foreach (var channel in channels) channel.ValueChanged += delegate { UpdatePreview(); };
            var accept = Ui.Button("تأیید رنگ");
            accept.SetBounds(280, 290, 240, 36); accept.DialogResult = DialogResult.OK; Controls.Add(accept); AcceptButton = accept;
            var cancel = Ui.Button("لغو تغییر رنگ");
            cancel.SetBounds(20, 290, 240, 36); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel); CancelButton = cancel;
        }
        void UpdatePreview() {
            var color = Color.FromArgb(channels[0].Value, channels[1].Value, channels[2].Value);
            for (int i = 0; i < 3; i++) values[i].Text = channels[i].Value.ToString();
            swatch.BackColor = color; preview(color);
        }
        /// <summary>
        /// Sets the channels one after another, and each one that changes raises ValueChanged, so
        /// the callback can see up to two intermediate colours before the final one.
        /// </summary>
        internal void PreviewForTest(Color selected) { channels[0].Value = selected.R; channels[1].Value = selected.G; channels[2].Value = selected.B; }
    }

    /// <summary>
    /// Every control applies its change to the overlay live; the settings reach disk only when the
    /// window closes.
    /// </summary>
    internal sealed class OverlaySettingsWindow : Form {
        public OverlaySettingsWindow(TranslationOverlay overlay) {
            Ui.Style(this, "رنگ و شفافیت کادر ترجمه", new Size(540, 330));
            Controls.Add(Ui.Label("ظاهر کادر ترجمه داخل بازی", 25, 15, 490, 45, 17));
            var color = Ui.Button("انتخاب رنگ زمینه"); color.SetBounds(285, 80, 230, 40);
            color.BackColor = overlay.BackgroundColor;
            // Remembers the colour before opening, so any result but OK restores it on both the
            // overlay and the button. The live callback passes the current transparency so only
            // the colour changes.
            color.Click += delegate {
                var original = overlay.BackgroundColor;
                using (var dialog = new LiveColorWindow(original, selected => { overlay.SetAppearance(selected, overlay.BackgroundTransparency); color.BackColor = selected; })) { if (dialog.ShowDialog(this) != DialogResult.OK) { overlay.SetAppearance(original, overlay.BackgroundTransparency); color.BackColor = original; } }
            };
            Controls.Add(color);
            var sample = Ui.Button("نمایش نمونه (۸ ثانیه)"); sample.SetBounds(25, 80, 240, 40);
            // Sends sample text through Add, the same path real translations take: fitting, timer
            // and fade.
            sample.Click += delegate { overlay.Add("Kitty-kitty, meow-meow. Kitty-kitty, me-me-meow."); };
            Controls.Add(sample);
            var label = Ui.Label("شفافیت زمینه: " + overlay.BackgroundTransparency + "٪", 25, 135, 490, 35, 11);
            Controls.Add(label);
            var slider = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Value = overlay.BackgroundTransparency, Location = new Point(25, 175), Size = new Size(490, 45), RightToLeft = RightToLeft.No };
            // Each slider step applies at once with the current colour, changing only the
            // percentage.
            slider.ValueChanged += delegate { overlay.SetAppearance(overlay.BackgroundColor, slider.Value); label.Text = "شفافیت زمینه: " + slider.Value + "٪"; };
            Controls.Add(slider);
            Controls.Add(Ui.Label("۰٪: زمینهٔ پررنگ  •  ۱۰۰٪: زمینهٔ نامرئی\nشفافیت زمینه، خوانایی متن ترجمه را کم نمی\u200Cکند.", 25, 225, 490, 45, 9));
            var close = Ui.Button("ذخیره و بستن"); close.SetBounds(325, 280, 190, 35); close.DialogResult = DialogResult.OK; Controls.Add(close); AcceptButton = close;
            // Saves on every close, however the window is closed, not only through the save
            // button; a write failure shows a message instead of propagating.
            FormClosing += (s, e) => { try { overlay.SaveAppearance(); } catch { MessageBox.Show("ذخیرهٔ تنظیمات انجام نشد؛ دسترسی پوشهٔ کاربری را بررسی کنید.", "تنظیمات"); } };
        }
    }
}
