using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DotaChat {
    /// <summary>
    /// The look shared by every window: right-to-left Persian text, fixed dialogs, one font.
    /// </summary>
    internal static class Ui {
        // The windows' coordinates are already laid out visually with labels on the right, so only
        // the reading order is right-to-left, not the layout.
        public static void Style(Form form, string title, Size clientSize) {
            form.Text = title; form.RightToLeft = RightToLeft.Yes; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen; form.ClientSize = clientSize; form.Font = Font(10); form.Icon = AppIcon();
        }
        public static Label Label(string text, int x, int y, int width, int height, float fontSize) { return new Label { Text = text, Bounds = new Rectangle(x, y, width, height), Font = Font(fontSize) }; }
        public static Button Button(string text) { return new Button { Text = text, Font = Font(10), UseVisualStyleBackColor = true }; }
        public static Font Font(float size) { return new Font("Tahoma", size); }
        public static void Copy(string text, Control control) {
            Clipboard.SetText(text);
            // A click while "کپی شد" still shows keeps the label from before the first click.
            string original = control.Tag as string ?? control.Text; control.Tag = original; control.Text = "کپی شد";
            var restore = new Timer { Interval = 1500 };
            restore.Tick += delegate { restore.Dispose(); control.Text = original; control.Tag = null; };
            restore.Start();
        }
        // The program's own exceptions already carry a message for the user; others get a prefix.
        public static string Error(Exception x) { return x is InvalidOperationException ? x.Message : "خطای پیش‌بینی‌نشده: " + x.Message; }
        public static Icon AppIcon() { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        public static void Capture(Control control, string fileName) {
            using (var bitmap = new Bitmap(control.Width, control.Height)) {
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
                bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
