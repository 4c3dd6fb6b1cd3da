// Stand-in for the offline Russian-to-English translation model, which no package registry here
// serves. It translates word by word from the list in words.txt (embedded in the executable) and
// writes words missing from the list in Latin letters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DotaChat {
    internal sealed class Translator : IDisposable {
        const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        static readonly string[] Latin = { "a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya" };
        readonly Dictionary<string, string> words = new Dictionary<string, string>();
        public Translator() {
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("words.txt"), Encoding.UTF8))
                for (string line; (line = reader.ReadLine()) != null;) { int equals = line.IndexOf('='); if (equals > 0) words[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim(); }
        }
        public Task<string> Translate(string text, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            // Only the letters change: spaces, hyphens and punctuation stay where they were.
            string english = Regex.Replace(text.Trim(), @"\p{L}+", match => {
                string lower = match.Value.ToLowerInvariant(), value;
                if (!words.TryGetValue(lower, out value)) value = string.Concat(lower.Select(c => Cyrillic.IndexOf(c) >= 0 ? Latin[Cyrillic.IndexOf(c)] : c.ToString()));
                return char.IsUpper(match.Value[0]) && value.Length > 0 ? char.ToUpperInvariant(value[0]) + value.Substring(1) : value;
            });
            if (english.Length > 0 && ".!?…".IndexOf(english[english.Length - 1]) < 0) english += ".";
            return Task.FromResult(english);
        }
        public void Dispose() { }
    }
}
