/*
 * Two fixed dialogs built from the shared Ui helpers. The first is an install guide for Russian
 * OCR with two tabs: one gives steps in Windows Settings, and the other gives a PowerShell command
 * with a copy button. The second gathers the settings folder, the file names, whether Russian
 * recognition is available, the game folder and its validity, and how to run the self-test, all
 * into one label the user can copy. Each dialog can also save a picture of itself as a PNG beside
 * the executable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DotaChat {
    /// <summary>
    /// The guide that Reader's missing-recognizer message points to: two ways of adding Windows'
    /// Russian text recognition, one tab each.
    /// </summary>
    internal sealed class OcrHelpWindow : Form {
        /// <summary>
        /// Kept as a field so that CaptureTabs can step through the pages after construction.
        /// </summary>
        readonly TabControl tabs = new TabControl();
        public OcrHelpWindow() {
            Ui.Style(this, "راهنمای نصب OCR روسی", new Size(760, 420));
            tabs.SetBounds(15, 15, 730, 390);
            var settingsTab = new TabPage("از تنظیمات ویندوز");
            settingsTab.Controls.Add(Ui.Label("۱. تنظیمات ویندوز (Settings) را باز کنید و به Time && language ← Language && region بروید.\n۲. روی Add a language بزنید و Russian را انتخاب کنید.\n۳. در فهرست ویژگی‌های زبان، Optical character recognition (تشخیص متن) را تیک بزنید و نصب را کامل کنید.\n۴. پس از پایان نصب، مترجم را ببندید و دوباره اجرا کنید.", 15, 15, 690, 300, 11));
            var shellTab = new TabPage("با PowerShell");
            shellTab.Controls.Add(Ui.Label("۱. PowerShell را با Run as administrator باز کنید.\n۲. دستور زیر را کپی و در PowerShell اجرا کنید و تا پایان نصب صبر کنید:", 15, 15, 690, 80, 11));
            // Right-to-left is turned off because the command is Latin text, and the box is
            // read-only so the user can select the command but not change it.
            var command = new TextBox { Text = "Add-WindowsCapability -Online -Name \"Language.OCR~~~ru-RU~0.0.1.0\"", ReadOnly = true, RightToLeft = RightToLeft.No, Font = Ui.Font(10) }; command.SetBounds(185, 110, 520, 32); shellTab.Controls.Add(command);
            // The button copies command.Text, so the clipboard gets exactly the command shown in
            // the box.
            var copy = Ui.Button("کپی دستور"); copy.SetBounds(15, 105, 150, 40); copy.Click += (s, e) => Ui.Copy(command.Text, copy); shellTab.Controls.Add(copy);
            shellTab.Controls.Add(Ui.Label("۳. پس از پایان نصب، مترجم را ببندید و دوباره اجرا کنید.", 15, 165, 690, 40, 11));
            tabs.TabPages.Add(settingsTab); tabs.TabPages.Add(shellTab); Controls.Add(tabs);
        }
        /// <summary>
        /// Each tab is selected and repainted before its capture, so every PNG shows its own page:
        /// ocr-help-1.png for settings and ocr-help-2.png for PowerShell.
        /// </summary>
        internal void CaptureTabs() { for (int i = 0; i < tabs.TabCount; i++) { tabs.SelectedIndex = i; tabs.Refresh(); Ui.Capture(this, "ocr-help-" + (i + 1) + ".png"); } }
    }

    /// <summary>
    /// What a user reads, and can copy, before writing to the developer.
    /// </summary>
    internal sealed class DeveloperWindow : Form {
        readonly Label support;
        public DeveloperWindow() {
            Ui.Style(this, "پشتیبانی", new Size(760, 420));
            Controls.Add(Ui.Label("پیش از نوشتن به سازنده، این اطلاعات را بخوانید و همراه پیام خود بفرستید.", 25, 15, 710, 35, 11));
            var settings = SourceSettings.Load();
            // The left-to-right marks around each path keep a Latin path from being reordered
            // inside the right-to-left Persian line.
            string text = "پوشهٔ تنظیمات و عیب‌یابی: \u200E" + SourceSettings.Folder + "\u200E"
                + "\nفایل‌ها: source.json و overlay.json (تنظیمات) و gsi-diagnostic.json (عیب‌یابی دریافت مستقیم؛ متن پیام‌ها در آن خلاصه شده و فرستادنش بی‌خطر است)"
                + "\nتشخیص متن روسی ویندوز (OCR): " + (Reader.RussianAvailable ? "نصب است" : "نصب نیست؛ راهنمای نصب OCR روسی را ببینید")
                + "\nپوشهٔ بازی: " + (settings.GameFolder.Length > 0 ? "\u200E" + settings.GameFolder + "\u200E" : "پیدا نشد") + " — " + (SourceSettings.ValidGameFolder(settings.GameFolder) ? "معتبر" : "نامعتبر")
                + "\nآزمون خودکار: برنامه را با \u200E--self-test\u200E اجرا کنید؛ نتیجه در self-test.txt کنار برنامه (\u200E" + AppDomain.CurrentDomain.BaseDirectory + "\u200E) نوشته می‌شود.";
            support = Ui.Label(text, 25, 60, 710, 280, 10); Controls.Add(support);
            // The button copies the label's own text, so the clipboard holds the same lines the
            // user reads.
            var copy = Ui.Button("کپی اطلاعات پشتیبانی"); copy.SetBounds(25, 360, 240, 40); copy.Click += (s, e) => Ui.Copy(support.Text, copy); Controls.Add(copy);
        }
        internal void CaptureSupport() { Ui.Capture(support, "support-test.png"); }
    }
}
