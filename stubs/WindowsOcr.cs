// Stand-in for Windows OCR (Windows.Media.Ocr and the WinRT stream, imaging and language types
// that Reader uses), which exist only on Windows. The PNG bytes that Reader writes go through the
// stream, writer and decoder unchanged, and the recognition is handed to Debian's tesseract.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Foundation {
    public struct Rect { public double X, Y, Width, Height; }
}

namespace Windows.Globalization {
    public sealed class Language { public Language(string languageTag) { LanguageTag = languageTag; } public string LanguageTag { get; private set; } }
}

namespace Windows.Storage.Streams {
    public sealed class InMemoryRandomAccessStream : IDisposable {
        internal readonly MemoryStream Bytes = new MemoryStream();
        public InMemoryRandomAccessStream GetOutputStreamAt(ulong position) { Bytes.Position = (long)position; return this; }
        public void Seek(ulong position) { Bytes.Position = (long)position; }
        public void Dispose() { Bytes.Dispose(); }
    }
    public sealed class DataWriter : IDisposable {
        readonly InMemoryRandomAccessStream target;
        public DataWriter(InMemoryRandomAccessStream stream) { target = stream; }
        public void WriteBytes(byte[] value) { target.Bytes.Write(value, 0, value.Length); }
        /// <summary>
        /// Real StoreAsync commits the buffered bytes and returns how many it stored. Here
        /// WriteBytes has already written them, and the whole stream length is returned.
        /// </summary>
        public Task<uint> StoreAsync() { return Task.FromResult((uint)target.Bytes.Length); }
        public Task<bool> FlushAsync() { return Task.FromResult(true); }
        /// <summary>
        /// In WinRT, disposing a DataWriter also closes its underlying stream; this Dispose does
        /// nothing, so the stream stays open.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging {
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }
    public sealed class SoftwareBitmap : IDisposable { internal byte[] Png; public void Dispose() { Png = null; } }
    public sealed class BitmapDecoder {
        byte[] png;
        public static Task<BitmapDecoder> CreateAsync(Windows.Storage.Streams.InMemoryRandomAccessStream stream) {
            // Unlike the real decoder, which throws on data it cannot decode, this copies the
            // bytes from the stream's position onward without any check.
            var rest = new MemoryStream(); stream.Bytes.CopyTo(rest); return Task.FromResult(new BitmapDecoder { png = rest.ToArray() });
        }
        /// <summary>
        /// The pixel format and alpha mode are ignored, and the PNG bytes are passed through
        /// instead of being converted to pixels.
        /// </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) { return Task.FromResult(new SoftwareBitmap { Png = png }); }
    }
}

namespace Windows.Media.Ocr {
    using Windows.Globalization;
    public sealed class OcrWord { public Windows.Foundation.Rect BoundingRect { get; internal set; } public string Text { get; internal set; } }
    public sealed class OcrLine { public IReadOnlyList<OcrWord> Words { get; internal set; } public string Text { get; internal set; } }
    public sealed class OcrResult { public IReadOnlyList<OcrLine> Lines { get; internal set; } }
    public sealed class OcrEngine {
        // The documented largest image side of the Windows engine.
        public static uint MaxImageDimension { get { return 2600; } }
        static readonly Dictionary<string, string> Codes = new Dictionary<string, string> { { "ru", "rus" }, { "en", "eng" } };
        readonly string code;
        OcrEngine(string code) { this.code = code; }
        static string Tesseract(string arguments) {
            var info = new ProcessStartInfo("tesseract", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (var process = Process.Start(info)) {
                var errors = process.StandardError.ReadToEndAsync(); string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + errors.Result);
                return output;
            }
        }
        static string[] Installed() {
            try { return Tesseract("--list-langs").Split('\n').Select(l => l.Trim()).ToArray(); } catch (System.ComponentModel.Win32Exception) { return new string[0]; }
        }
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get { var installed = Installed(); return Codes.Where(c => installed.Contains(c.Value)).Select(c => new Language(c.Key == "ru" ? "ru-RU" : "en-US")).ToList(); } }
        // Tags ru-* and en-* map to tesseract's rus and eng; a language without data gives null.
        public static OcrEngine TryCreateFromLanguage(Language language) {
            string code;
            return Codes.TryGetValue(language.LanguageTag.Split('-')[0].ToLowerInvariant(), out code) && Installed().Contains(code) ? new OcrEngine(code) : null;
        }
        public async Task<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap) {
            string file = Path.Combine(Path.GetTempPath(), "dotachat-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, bitmap.Png);
            string tsv;
            try { tsv = await Task.Run(() => Tesseract("\"" + file + "\" stdout -l " + code + " tsv")); } finally { File.Delete(file); }
            // Columns: level, page, block, paragraph, line, word, left, top, width, height, confidence, text.
            // Level 5 rows are words; a line is the words that share block, paragraph and line.
            var words = tsv.Split('\n').Select(row => row.TrimEnd('\r').Split('\t')).Where(c => c.Length == 12 && c[0] == "5" && c[11].Trim().Length > 0);
            var lines = words.GroupBy(c => c[2] + "." + c[3] + "." + c[4]).Select(group => {
                var list = group.Select(c => new OcrWord { Text = c[11].Trim(), BoundingRect = new Windows.Foundation.Rect { X = Number(c[6]), Y = Number(c[7]), Width = Number(c[8]), Height = Number(c[9]) } }).ToList();
                return new OcrLine { Words = list, Text = string.Join(" ", list.Select(w => w.Text)) };
            }).ToList();
            return new OcrResult { Lines = lines };
        }
        static double Number(string value) { return double.Parse(value, CultureInfo.InvariantCulture); }
    }
}
