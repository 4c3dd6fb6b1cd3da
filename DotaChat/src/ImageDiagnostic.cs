using System;
using System.Drawing;
using System.IO;

namespace DotaChat {
    /// <summary>
    /// --image-test: one saved screenshot through the live pipeline, with what was read (or the
    /// error) written to image-test.txt beside the executable.
    /// </summary>
    internal static class ImageDiagnostic {
        public static int Run(string path) {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "image-test.txt");
            try {
                using (var image = new Bitmap(path)) using (var stability = new StableImage()) using (var reader = new Reader()) {
                    // The same picture twice is a still scene, so everything on it counts as stationary.
                    stability.Seed(image);
                    using (var prepared = stability.Prepare(image)) File.WriteAllText(report, reader.ReadChat(prepared, stability.TextMask).GetAwaiter().GetResult());
                }
                return 0;
            } catch (Exception x) { File.WriteAllText(report, x.ToString()); return 1; }
        }
    }
}
