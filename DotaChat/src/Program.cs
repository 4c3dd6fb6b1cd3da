/*
 * Starts the desktop app: it marks the process DPI-aware, lowers its priority, then dispatches on
 * command-line flags to an image diagnostic, self-tests, a GSI setup run, or the main window. A
 * named mutex and a process-name count stop a second instance from starting. UI-test mode uses its
 * own mutex name and, after a delay, saves screenshots of several windows. RegionPicker is a
 * separate full-screen overlay that lets the user drag out a screen rectangle.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DotaChat;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [STAThread]
    static int Main(string[] args)
    {
        SetProcessDPIAware();
        // If the priority change fails, the error is ignored and startup continues at the default
        // priority.
        try { System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The diagnostic and self-test modes return before the mutex is taken, so they run even
        // while the app is already open.
        if (args.Length == 2 && args[0] == "--image-test") return ImageDiagnostic.Run(args[1]);
        if (args.Contains("--self-test")) return Tests.Run();
        // first is true only when this call created the mutex; the using keeps it held until Main
        // returns after the message loop ends.
        using var mutex = new Mutex(true, args.Contains("--ui-test") ? "Local\\DotaChatTranslator.UiTest" : "Local\\DotaChatTranslator.Desktop", out var first);
        if (!first) { MessageBox.Show("برنامه از قبل باز است؛ از همان پنجره استفاده کنید.", "مترجم دوتا ۲"); return 0; }
        // The count includes this process, so any value above 1 means another copy is running;
        // UI-test mode skips this check.
        if (!args.Contains("--ui-test") && System.Diagnostics.Process.GetProcessesByName("DotaChatTranslator").Length > 1)
        { MessageBox.Show("ابتدا نسخهٔ قبلی مترجم را ببندید؛ اجرای چند نسخه هم\u200Cزمان به بازی فشار می\u200Cآورد.", "مترجم دوتا ۲"); return 0; }
        // Writes the install result or the error text to gsi-setup-result.txt beside the
        // executable and returns 1 on failure, without ever opening the window.
        if (args.Contains("--setup-gsi"))
        { var s = SourceSettings.Load(); s.Mode = "gsi"; string result; int code = 0; try { result = s.Install(); } catch (Exception x) { result = Ui.Error(x); code = 1; } System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gsi-setup-result.txt"), result); return code; }
        var window = new MainWindow();
        if (args.Contains("--ui-test")) {
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            // The timer stops itself first, so the captures run only once, 1.5 seconds after the
            // main window is shown.
            timer.Tick += (_, _) => { timer.Stop(); using var bmp = new Bitmap(window.Width, window.Height); window.DrawToBitmap(bmp, new Rectangle(Point.Empty, window.Size)); bmp.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui-test.png")); using var help = new DeveloperWindow(); help.Show(); help.Refresh(); Ui.Capture(help, "developer-test.png"); help.CaptureSupport(); help.Close(); using var ocr = new OcrHelpWindow(); ocr.Show(); ocr.Refresh(); ocr.CaptureTabs(); ocr.Close(); window.BeginOverlaySmoke(); timer.Dispose(); };
            window.Shown += (_, _) => timer.Start();
        }
        Application.Run(window); return 0;
    }
}

internal sealed class RegionPicker : Form
{
    Point origin; Rectangle selection; bool dragging;
    public Rectangle SelectedRegion { get; private set; }
    /// <summary>
    /// Covers the whole virtual screen across all monitors; Esc cancels the dialog.
    /// </summary>
    public RegionPicker() { FormBorderStyle = FormBorderStyle.None; Bounds = SystemInformation.VirtualScreen; BackColor = Color.Black; Opacity = .4; TopMost = true; Cursor = Cursors.Cross; DoubleBuffered = true; KeyPreview = true; ShowInTaskbar = false; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; }; }
    protected override void OnMouseDown(MouseEventArgs e) { origin = e.Location; dragging = true; }
    /// <summary>
    /// Min/Max normalizes the rectangle so dragging up or to the left still gives a positive width
    /// and height.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { if (!dragging) return; selection = Rectangle.FromLTRB(Math.Min(origin.X, e.X), Math.Min(origin.Y, e.Y), Math.Max(origin.X, e.X), Math.Max(origin.Y, e.Y)); Invalidate(); }
    /// <summary>
    /// Drags smaller than 100×25 are ignored and leave the picker open, while drags larger than
    /// 2000×1000 show a warning. Accepted selections are converted from client to screen
    /// coordinates.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { dragging = false; if (selection.Width < 100 || selection.Height < 25) return; if (selection.Width > 2000 || selection.Height > 1000) { MessageBox.Show("فقط محدودهٔ چت را انتخاب کنید؛ حداکثر اندازه ۲۰۰۰ در ۱۰۰۰ پیکسل است."); return; } SelectedRegion = new Rectangle(PointToScreen(selection.Location), selection.Size); DialogResult = DialogResult.OK; }
    protected override void OnPaint(PaintEventArgs e)
    { base.OnPaint(e); using var pen = new Pen(Color.Cyan, 3); e.Graphics.DrawRectangle(pen, selection); using var f = Ui.Font(10); e.Graphics.DrawString("با ماوس دور پیام\u200Cهای چت کادر بکشید. برای لغو، Esc را بزنید.", f, Brushes.White, 30, 30); }
}
