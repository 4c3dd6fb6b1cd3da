/*
 * Hashes the embedded payload.zip resource to name a versioned folder under local application
 * data, extracts the archive there once, then runs the extracted program and returns its exit
 * code. A named mutex serializes extraction across concurrent launches, and a .ready marker
 * written at the end lets later runs skip it. Any failure shows a right-to-left error dialog and
 * returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal class Launcher
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            string version;
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (SHA256 sha = SHA256.Create())
            {
                // The first 16 hex characters of the SHA-256 name the folder, so a changed payload
                // extracts into a new folder rather than over an existing one.
                version = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").Substring(0, 16);
            }
            string extractDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DotaChatTranslator",
                "app-" + version
            );
            using (Mutex extractMutex = new Mutex(false, @"Local\DotaChatTranslatorExtract"))
            {
                bool acquired = false;
                try
                {
                    // An abandoned mutex still grants ownership to this thread, so it counts as
                    // acquired; the marker would be missing, so a half-done extraction is redone.
                    try { acquired = extractMutex.WaitOne(30000); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new Exception("نسخهٔ دیگری از برنامه در حال آماده‌شدن است؛ کمی صبر کنید و دوباره اجرا کنید.");
                    string readyMarker = Path.Combine(extractDir, ".ready");
                    // Checking after taking the mutex lets a launcher that waited see the marker
                    // the first one wrote and skip extraction.
                    if (!File.Exists(readyMarker))
                    {
                        Directory.CreateDirectory(extractDir);
                        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                string destination = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
                                // Rejects entries resolving outside extractDir, such as
                                // "../x.dll"; the trailing separator stops a sibling like
                                // "app-abc2" from matching "app-abc".
                                if (!destination.StartsWith(extractDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                    throw new Exception("یکی از فایل‌های داخلی برنامه معتبر نیست.");
                                // An empty Name marks a directory entry, whose FullName ends in a
                                // slash.
                                if (String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                                else
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                    // Overwriting lets a rerun replace files left by an
                                    // interrupted extraction.
                                    entry.ExtractToFile(destination, true);
                                }
                            }
                        }
                        // Written last, so its presence means every entry was extracted.
                        File.WriteAllText(readyMarker, version);
                    }
                }
                finally { if (acquired) extractMutex.ReleaseMutex(); }
            }
            // Forwards at most one flag, picked in this order; any other arguments are dropped.
            string modeArgument = Array.IndexOf(args, "--self-test") >= 0 ? "--self-test" : (Array.IndexOf(args, "--ui-test") >= 0 ? "--ui-test" : (Array.IndexOf(args, "--setup-gsi") >= 0 ? "--setup-gsi" : ""));
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(extractDir, "DotaChatTranslator.exe"), modeArgument);
            info.WorkingDirectory = extractDir;
            info.UseShellExecute = false;
            using (Process child = Process.Start(info))
            {
                // Waiting keeps the launcher alive so the child's exit code becomes its own.
                child.WaitForExit();
                return child.ExitCode;
            }
        }
        catch (Exception)
        {
            MessageBox.Show(
                "آماده‌سازی برنامه انجام نشد. فضای خالی و دسترسی پوشهٔ کاربری را بررسی و فایل اجرایی را دوباره اجرا کنید.",
                "مترجم دوتا ۲", MessageBoxButtons.OK, MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading
            );
            return 1;
        }
    }
}
