/*
 * Runs the program's self-tests in a fixed order: message filtering, the GSI checks, image
 * stability masking, OCR, offline translation, a supplied-screenshot regression, and the overlay.
 * Each check goes through Assert, which throws on failure, so the first failure skips every later
 * test and the catch records the exception instead. PASS and SKIP lines collect in one list that
 * is written to self-test.txt beside the executable on both paths. Run returns 0 on success and 1
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;

namespace DotaChat {
    static class Tests {
        /// <summary>
        /// Throwing rather than logging makes the first failure end Run; the "FAIL:" text reaches
        /// self-test.txt through the exception's ToString in the catch.
        /// </summary>
        static void Assert(bool condition, string message) { if (!condition) throw new Exception("FAIL: " + message); }
        public static int Run() {
            var results = new List<string>();
            try {
                var detector = new MessageFilter();
                // One base time plus explicit offsets keeps the timing tests independent of the
                // real clock.
                var t = DateTime.UtcNow;
                // These lines fix the filter's expected output: a first sighting emits nothing, an
                // identical frame one second later emits one line, and later repeats emit none.
                Assert(detector.NewLines("Player: Привет команда", t).Count == 0, "First frame must not emit");
                Assert(detector.NewLines("Player: Привет команда", t.AddSeconds(1)).Count == 1, "Stable second frame must emit before chat disappears");
                Assert(detector.NewLines("Player: Привет команда", t.AddSeconds(2)).Count == 0, "Third frame must not duplicate");
                Assert(detector.NewLines("Player: Привет команда", t.AddSeconds(3)).Count == 0, "Repeated frame");
                // An empty frame stands for the chat box vanishing. The loop below checks that the
                // text coming back at 5 to 9 seconds is still treated as already emitted.
                detector.NewLines("", t.AddSeconds(4));
                for (int i = 5; i < 10; i++) Assert(detector.NewLines("Player: Привет команда", t.AddSeconds(i)).Count == 0, "OCR flicker must not repeat message");
                // After a long gap (4 to 40 seconds), the same text counts as new again: a first
                // sighting at 41 and an emit at 42.
                detector.NewLines("", t.AddSeconds(40));
                detector.NewLines("Player: Привет команда", t.AddSeconds(41));
                Assert(detector.NewLines("Player: Привет команда", t.AddSeconds(42)).Count == 1, "New message after absence");
                var noise = new MessageFilter();
                // Each candidate is fed six times in a row, so stable repetition alone cannot get
                // it accepted.
                foreach (var candidate in new[] { "ab XY PP", "Player: аа", "Player: zzz ыв 9284 !#$", "Привет команда", "Player: бвгдж", "Player: English text" }) for (int i = 0; i < 6; i++) Assert(noise.NewLines(candidate).Count == 0, "Reject background/no-header: " + candidate);
                // Alternating two texts means no two consecutive frames ever match, so nothing may
                // be emitted.
                for (int i = 0; i < 30; i++) Assert(noise.NewLines(i % 2 == 0 ? "Player: привет" : "Player: команда").Count == 0, "Changing OCR text must never emit");
                // With RequireSender off, text without a "Name:" prefix is accepted once it has
                // been seen on two consecutive frames.
                var withoutSender = new MessageFilter { RequireSender = false };
                withoutSender.NewLines("Помогите мне");
                Assert(withoutSender.NewLines("Помогите мне").Count == 1, "Optional sender filter");
                Assert(MessageFilter.MessageBody("Player: Помогите мне") == "Помогите мне", "Do not translate player name");
                results.Add("PASS: stable 2-frame detection, changing noise rejection, Cyrillic validation, sender filter, flicker deduplication, repeat after absence");
                // GetAwaiter().GetResult() blocks on the async tests and rethrows their original
                // exception rather than an AggregateException, so the catch logs the real failure.
                GsiTests.Run(results).GetAwaiter().GetResult();
                TestMask(results);
                TestOcr(results).GetAwaiter().GetResult();
                using (var translator = new Translator()) {
                    using (var cancelled = new CancellationTokenSource()) {
                        // The token is cancelled before Translate is called. If Translate returns
                        // normally, stopped stays false and the assert fails.
                        cancelled.Cancel();
                        bool stopped=false; try { translator.Translate("Привет", cancelled.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { stopped=true; }
                        Assert(stopped, "Cancelled requests must stop");
                    }
                    foreach (var sample in new[] { "Привет команда", "Помогите мне", "Защищайте башню" }) {
                        var translated = translator.Translate(sample, CancellationToken.None).GetAwaiter().GetResult();
                        // Two consecutive Latin letters are a loose sign that English text came
                        // out. Exact wording is not checked here.
                        Assert(Regex.IsMatch(translated, "[A-Za-z]{2,}"), "Offline translation output: " + translated);
                        results.Add("PASS offline: " + sample + " -> " + translated);
                    }
                }
                TestScreenshot(results).GetAwaiter().GetResult();
                TestOverlay(results);
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), results);
                return 0;
            } catch (Exception ex) {
                // ToString includes the stack trace, so the file shows where the failure was
                // thrown.
                results.Add(ex.ToString());
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), results);
                return 1;
            }
        }
        /// <summary>
        /// Checks message lifetime and fading through OverlayMessage, then layout, transparency,
        /// lock, and status rendering through Snapshot images of a TranslationOverlay that is kept
        /// hidden.
        /// </summary>
        static void TestOverlay(List<string> log) {
            var message = new OverlayMessage();
            // Set at time 0: the text is still shown at 7.99 and gone at 8, so the eight-second
            // lifetime ends exclusively.
            message.Set("first", 0); Assert(message.At(7.99)=="first" && message.At(8)=="", "Eight-second expiry");
            Assert(message.Fade(7.75)>0 && message.Fade(7.75)<1, "Fade during last half second");
            // Set at 5 replaces the first text, which would have expired at 8. The new text is
            // still shown at 8 and gone at 13, which is 5 + 8.
            message.Set("second", 5); Assert(message.At(8)=="second" && message.At(13)=="", "New translation replaces previous and resets lifetime");
            using (var overlay = new TranslationOverlay()) {
                overlay.SetRequestedVisible(false);
                overlay.Size=new Size(340,140);
                // This repeats a 37-character sentence 24 times with separating spaces, about 900
                // characters, which must fit in a 340x140 overlay.
                string longText = string.Join(" ", Enumerable.Repeat("Protect the tower and help your team.", 24));
                overlay.Add(longText); Assert(overlay.TextFits(longText), "Long translation must fit the overlay");
                // Going by the asserts, the second argument acts as background transparency: 100
                // must give alpha 0 at the corner pixel.
                overlay.SetAppearance(Color.DarkBlue,100);
                using (var image=overlay.Snapshot()) {
                    Color corner=image.GetPixel(2,66); Assert(corner.A==0, "Independent transparent background");
                    // The scan skips the top 70 rows and a 16-pixel border. It looks for a
                    // near-opaque pixel with a high red channel, which shows the text was drawn
                    // opaque over the transparent background.
                    bool textVisible=false; for (int y=70;y<image.Height-16 && !textVisible;y++) for (int x=16;x<image.Width-16;x++) { Color p=image.GetPixel(x,y); if (p.A>245 && p.R>230) { textVisible=true; break; } }
                    Assert(textVisible, "Text stays opaque when background is transparent");
                }
                overlay.SetAppearance(Color.DarkBlue,40);
                // A value of 40 must give alpha 153, which is 255 × 60%. The tolerance of 1 allows
                // for rounding.
                using (var semi=overlay.Snapshot()) { Color c=semi.GetPixel(2,66); Assert(Math.Abs(c.A-153)<=1, "Background opacity percentage"); }
                overlay.SetLocked(true); Assert(overlay.IsLocked, "Lock state");
                overlay.SetTranslationState(true, "دریافت مستقیم"); Assert(overlay.TranslationActive && overlay.TranslationMethod=="دریافت مستقیم", "Active method state");
                // HasStatusColor checks the top-right status area, so these asserts show the
                // indicator is still drawn in the locked state.
                using (var locked=overlay.Snapshot()) Assert(HasStatusColor(locked,true), "Green running status remains visible while locked");
                overlay.SetTranslationState(false, "پردازش تصویر");
                using (var locked=overlay.Snapshot()) Assert(HasStatusColor(locked,false), "Red stopped status remains visible while locked");
                Color original=overlay.BackgroundColor;
                // The callback reapplies each previewed colour with transparency 40.
                // PreviewForTest must invoke it before the dialog is accepted.
                using (var dialog=new LiveColorWindow(original, c=>{overlay.SetAppearance(c,40);})) {
                    dialog.PreviewForTest(Color.FromArgb(120,35,210));
                    Color changed=overlay.BackgroundColor;
                    // Color equality also compares names, so comparing ToArgb values checks only
                    // the numeric colour.
                    Assert(changed.ToArgb()==Color.FromArgb(120,35,210).ToArgb(),"Color must update before accepting dialog");
                }
                overlay.SetLocked(false); Assert(!overlay.IsLocked, "Unlock state");
            }
            Assert(Reader.IsEnglishMisread("Епету","Enemy"), "Reject English Enemy misread as Cyrillic");
            Assert(!Reader.IsEnglishMisread("Киси-киси, мяу-мяу","Kitty kitty meow"), "Keep genuine Russian text");
            log.Add("PASS: eight-second lifetime, replacement, fade, long-text layout, independent background alpha, lock state");
        }

        /// <summary>
        /// Looks for a near-opaque pixel in the top 32 rows, from 72 to 10 pixels left of the right
        /// edge. Green must exceed red by more than 60 for the active state, and red must exceed
        /// green by more than 60 for the stopped state.
        /// </summary>
        static bool HasStatusColor(Bitmap bitmap, bool active) {
            for (int y=0;y<32;y++) for (int x=bitmap.Width-72;x<bitmap.Width-10;x++) { Color p=bitmap.GetPixel(x,y); if (p.A>200 && (active ? p.G>p.R+60 : p.R>p.G+60)) return true; }
            return false;
        }
        /// <summary>
        /// Is skipped unless DOTA_CHAT_TEST_IMAGE names an image file. The image is copied into a
        /// writable bitmap so later steps can paint over parts of it.
        /// </summary>
        static async System.Threading.Tasks.Task TestScreenshot(List<string> log) {
            string path=Environment.GetEnvironmentVariable("DOTA_CHAT_TEST_IMAGE");
            if (string.IsNullOrEmpty(path)) { log.Add("SKIP supplied-image regression: DOTA_CHAT_TEST_IMAGE not set"); return; }
            using (var source=new Bitmap(path)) using (var rendered=new Bitmap(source.Width,source.Height)) using (var graphics=Graphics.FromImage(rendered))
            using (var stability=new StableImage()) using (var reader=new Reader()) using (var translator=new Translator()) {
                graphics.DrawImageUnscaled(source,0,0); var detector=new MessageFilter(); var messages=new List<string>(); string allText="";
                // Four identical frames pass through masking, OCR, and the filter; allText keeps
                // the last OCR text for the failure message.
                for (int frame=0; frame<4; frame++) { using (var prepared=stability.Prepare(rendered)) allText=await reader.ReadChat(prepared,stability.TextMask); messages.AddRange(detector.NewLines(allText)); }
                Assert(messages.Count==1, "Screenshot should yield exactly one Russian chat message: "+allText);
                string chat=MessageFilter.MessageBody(messages[0]);
                Assert(chat=="Киси-киси, мяу-мяу. Киси-киси, мя-мя-мяу","Preserve the complete Russian sentence: "+chat);
                string english=await translator.Translate(chat,CancellationToken.None);
                Assert(english.Contains("Kitty-kitty, meow-meow.") && english.Contains("Kitty-kitty, me-me-meow."),"Preserve repeated phrases: "+english);
                log.Add("PASS supplied image OCR: "+chat); log.Add("PASS supplied image translation: "+english);
                // The second part turns off sender reading and filtering. Each iteration seeds a
                // fresh StableImage with the lower area (from y=85) painted dark green, then
                // prepares the same frame repainted dark blue. This simulates a changing
                // background under an unchanged chat strip.
                reader.IncludeSender=false;
                var noSender=new MessageFilter{RequireSender=false}; var secondPair=new List<string>();
                var timer=System.Diagnostics.Stopwatch.StartNew();
                for (int frame=0; frame<2; frame++) {
                    using (var pairStability=new StableImage()) {
                        graphics.DrawImageUnscaled(source,0,0);
                        graphics.FillRectangle(Brushes.DarkGreen,0,85,rendered.Width,rendered.Height-85);
                        pairStability.Seed(rendered);
                        graphics.FillRectangle(Brushes.DarkBlue,0,85,rendered.Width,rendered.Height-85);
                        using (var prepared=pairStability.Prepare(rendered)) secondPair.AddRange(noSender.NewLines(await reader.ReadChat(prepared,pairStability.TextMask)));
                    }
                }
                // Across the two pairs the filter sees the same body twice, so exactly one line
                // must come out.
                Assert(secondPair.Count==1 && MessageFilter.MessageBody(secondPair[0])==chat,"Default live pipeline must retain the chat over a changing background without sender recognition");
                // The elapsed time also includes drawing and filtering, not only OCR.
                log.Add("PASS live pipeline: two short frame pairs, changing background, sender optional; OCR processing "+timer.ElapsedMilliseconds+" ms for two scans");
            }
        }
        static void TestMask(List<string> log) {
            // Simulate a DOTA scene: a bright moving trap area changes while chat retains stable glyph geometry.
            using (var first=new Bitmap(240,90)) using (var second=new Bitmap(240,90)) using (var stability=new StableImage()) {
                using (var g=Graphics.FromImage(first)) using (var g2=Graphics.FromImage(second)) using (var font=new Font("Arial",18F)) {
                    g.Clear(Color.DarkGreen); g2.Clear(Color.DarkBlue);
                    g.FillRectangle(Brushes.Gold,180,10,20,20); g2.FillRectangle(Brushes.Red,180,10,20,20);
                    g.DrawString("Test text",font,Brushes.White,5,40); g2.DrawString("Test text",font,Brushes.White,5,40);
                    // The coordinates lie outside the 240x90 source, so the checks rely on Prepare
                    // returning an enlarged image. At twice the size, (370,30) falls on the square
                    // drawn at 180,10. White (R of 255) marks removed content; with no earlier
                    // frame, nothing counts as stable yet.
                    using (var ignored = stability.Prepare(first)) Assert(ignored.GetPixel(370,30).R==255,"First frame has no stable foreground");
                    using (var masked = stability.Prepare(second)) {
                        Assert(masked.GetPixel(370,30).R==255,"Moving scene detail removed");
                        int glyphPixels=0;
                        // Dark pixels (R below 100) in the text band are counted as kept glyph
                        // pixels.
                        for (int y=85;y<160;y++) for (int x=10;x<270;x++) if (masked.GetPixel(x,y).R<100) glyphPixels++;
                        Assert(glyphPixels>50,"Stable chat glyphs retained");
                    }
                }
            }
            log.Add("PASS: changing background suppressed while stable text retained");
        }
        /// <summary>
        /// Uses Russian recognition when Reader.RussianAvailable is true, otherwise English. It
        /// then draws black text on white and checks that OCR finds the greeting word.
        /// </summary>
        static async System.Threading.Tasks.Task TestOcr(List<string> log) {
            bool russian = Reader.RussianAvailable;
            string recognizerLanguage = russian ? "ru-RU" : "en-US";
            using (var reader=new Reader(recognizerLanguage)) using (var image=new Bitmap(900,130))
            using (var graphics=Graphics.FromImage(image)) using (var font=new Font("Arial",32)) {
                graphics.Clear(Color.White); graphics.DrawString(russian ? "Player: Привет команда" : "Player: Hello team",font,Brushes.Black,15,25);
                string text = await reader.Read(image);
                Assert(text.Contains(russian ? "Привет" : "Hello"), "Windows OCR: " + text); log.Add("PASS Windows OCR (" + (russian ? "Russian" : "English") + "): " + text);
            }
            if (!russian) {
                bool missingLanguageReported = false;
                // Only the constructor is under test: without Russian OCR, the parameterless
                // Reader must throw InvalidOperationException.
                try { using (new Reader()) {} }
                catch (InvalidOperationException) { missingLanguageReported = true; }
                Assert(missingLanguageReported, "Missing Russian OCR must be reported");
                log.Add("PASS missing-Russian guard; SKIP Russian OCR integration: language feature not installed");
            }
        }
    }
}
