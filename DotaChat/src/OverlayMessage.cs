using System;

namespace DotaChat {
    /// <summary>
    /// The overlay's one message: shown for eight seconds from Set, fading out over the last half
    /// second. Times are in seconds.
    /// </summary>
    internal sealed class OverlayMessage {
        const double Lifetime = 8, FadeTime = 0.5;
        string text = ""; double start;
        public void Set(string value, double now) { text = value ?? ""; start = now; }
        public string At(double now) { return now - start < Lifetime ? text : ""; }
        public float Fade(double now) { return (float)Math.Max(0, Math.Min(1, (Lifetime - (now - start)) / FadeTime)); }
    }
}
