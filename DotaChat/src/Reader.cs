/*
 * Runs Windows OCR over screenshots of a chat area and turns the recognized lines into caption
 * text. ReadLines converts a System.Drawing bitmap to PNG in a WinRT stream, decodes it to a
 * SoftwareBitmap and returns size-filtered lines, each tagged with its vertical centre as a
 * fraction of image height. ReadChat reads Cyrillic messages from one image and matches them by
 * that centre to sender names read from another image. It also drops lines that a second, English
 * recognizer reads as common English chat words.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DotaChat
{
    internal sealed class Reader : IDisposable
    {
        /// <summary>
        /// True when any installed recognizer's language tag starts with "ru", ignoring case.
        /// </summary>
        public static bool RussianAvailable
        {
            get
            {
                return OcrEngine.AvailableRecognizerLanguages.Any(l =>
                    l.LanguageTag.StartsWith("ru", StringComparison.OrdinalIgnoreCase));
            }
        }

        private readonly OcrEngine engine;
        /// <summary>
        /// Null when no en-US recognizer is installed, in which case ReadChat skips the English
        /// comparison.
        /// </summary>
        private readonly OcrEngine englishEngine = OcrEngine.TryCreateFromLanguage(new Language("en-US"));

        public Reader() : this("ru-RU") {}
        internal Reader(string language)
        {
            IncludeSender = true;
            // TryCreateFromLanguage returns null rather than throwing when the language is
            // unavailable, so the null check below is the only failure signal.
            engine = OcrEngine.TryCreateFromLanguage(new Language(language));
            if (engine == null)
                throw new InvalidOperationException("تشخیص متن روسی ویندوز نصب نیست؛ راهنمای نصب OCR روسی را باز کنید و پس از نصب، برنامه را دوباره اجرا کنید.");
        }

        /// <summary>
        /// Center is the mean word midpoint divided by bitmap height, so rows from images of
        /// different sizes can be compared directly.
        /// </summary>
        private sealed class Line { public string Text; public double Center; }

        public bool IncludeSender { get; set; }

        public async Task<string> Read(Bitmap bitmap) { return string.Join("\n", (await ReadLines(bitmap, engine)).Select(line => line.Text)); }
        private async Task<List<Line>> ReadLines(Bitmap bitmap, OcrEngine recognizer)
        {
            using (MemoryStream png = new MemoryStream())
            using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                using (DataWriter writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(png.ToArray());
                    // The bytes are stored and flushed before the stream is rewound and decoded,
                    // so the decoder sees the whole PNG.
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                }
                stream.Seek(0);
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                using (SoftwareBitmap soft = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied))
                {
                    OcrResult result = await recognizer.RecognizeAsync(soft);
                    // Keeps lines with at least one word from 8 to 120 pixels tall. For example, a
                    // word at Y=100 with height 20 has midpoint 110, and in a 1000-pixel-high
                    // bitmap the line's Center is 0.11.
                    return result.Lines.Where(line => line.Words.Count > 0 && line.Words.Any(word =>
                        word.BoundingRect.Height >= 8 && word.BoundingRect.Height <= 120))
                        .Select(line => new Line { Text = line.Text,
                            Center = line.Words.Average(word => word.BoundingRect.Y + word.BoundingRect.Height / 2.0) / bitmap.Height })
                        .ToList();
                }
            }
        }

        public async Task<string> ReadChat(Bitmap general, Bitmap whiteText)
        {
            // Keeps only lines whose message body has three Cyrillic letters in a row; if none
            // remain, the other OCR passes never run.
            List<Line> messages = (await ReadLines(whiteText, engine)).Where(line =>
                Regex.IsMatch(MessageFilter.MessageBody(line.Text), @"[А-Яа-яЁё]{3}")).ToList();
            if (messages.Count == 0) return "";

            List<Line> senders = IncludeSender ? await ReadLines(general, engine) : new List<Line>();
            // The English pass runs only if some message contains none of the listed Cyrillic
            // letters, because IsEnglishMisread returns false for any line that has one.
            List<Line> english = englishEngine != null && messages.Any(line => !Regex.IsMatch(line.Text, @"[жйяыэюьъбдфцщшЖЙЯЫЭЮЬЪБДФЦЩШ]"))
                ? await ReadLines(whiteText, englishEngine) : new List<Line>();
            List<string> captions = new List<string>();
            foreach (Line line in messages)
            {
                string body = MessageFilter.MessageBody(line.Text);
                if (!Regex.IsMatch(body, @"[А-Яа-яЁё]{3}")) continue;
                Line other = english.OrderBy(value => Math.Abs(value.Center - line.Center)).FirstOrDefault();
                // Centres closer than 0.035 of image height count as the same row; for example,
                // 0.110 and 0.140 differ by 0.030 and match.
                if (other != null && Math.Abs(other.Center - line.Center) < 0.035 && IsEnglishMisread(body, MessageFilter.MessageBody(other.Text))) continue;
                Line owner = senders.Where(item => item.Text.IndexOf(':') > 0 && Math.Abs(item.Center - line.Center) < 0.035)
                    .OrderBy(item => Math.Abs(item.Center - line.Center)).FirstOrDefault();
                int colon = line.Text.IndexOf(':');
                // The sender is taken first from the nearest matching row in the general image,
                // then from the text before the message's own colon. With neither, the caption is
                // the body alone, so "Player: hi" keeps "Player" only when a colon follows at
                // least one character.
                string name = owner != null ? owner.Text.Substring(0, owner.Text.IndexOf(':')) : colon > 0 ? line.Text.Substring(0, colon) : "";
                captions.Add(name.Length > 0 ? name + ": " + body : body);
            }
            return string.Join("\n", captions);
        }

        /// <summary>
        /// True only when the Russian body has none of the listed letters and the English reading
        /// contains one of the listed words as a whole word, ignoring case.
        /// </summary>
        internal static bool IsEnglishMisread(string russian, string english)
        {
            if (Regex.IsMatch(russian, @"[жйяыэюьъбдфцщшЖЙЯЫЭЮЬЪБДФЦЩШ]")) return false;
            return Regex.IsMatch(english, @"\b(enemy|allies|sorry|again|tower|attack|defend|please|thanks|missing|meow|team|help|ward|need|push)\b", RegexOptions.IgnoreCase);
        }

        public void Dispose() {}
    }
}
