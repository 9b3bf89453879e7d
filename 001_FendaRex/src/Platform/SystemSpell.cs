/*
 * Spell-checks a string by loading it into an offscreen WPF TextBox with spell checking on, then
 * walking the engine's error positions forward. Each accepted misspelling becomes a WritingFinding
 * with its span, up to five suggestions and a message. Words with digits, all-caps words,
 * mixed-case words and ignored words are dropped. A listed engine exception ends the walk and
 * returns whatever was found before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using AlviDex;

namespace FendaRex
{
    // ---------------------------------------------------- The OS personality
    // Writing Tools on Windows: the classes and calls below are the
    // FRAMEWORK's — WPF's own spell checker, the same engine SpellCheck.Mode
    // drives for a normal TextBox. When the engine fails it finds nothing
    // rather than lying. Checking consults a private TextBox owned by this
    // class, not the field being edited.
    internal sealed class SystemSpell
    {
        private readonly TextBox _box = new() { AcceptsReturn = true, IsUndoEnabled = false };

        /// <summary>
        /// Spell checking must be switched on for the box, or the engine reports no errors.
        /// </summary>
        public SystemSpell() => SpellCheck.SetIsEnabled(_box, true);

        public List<WritingFinding> Check(string text, bool spelling, string language,
            IEnumerable<string> ignore)
        {
            var findings = new List<WritingFinding>();
            if (!spelling || text.Length == 0) return findings;
            // Lowercasing the ignore list and each word makes ignoring case-insensitive.
            var skip = ignore.Select(w => w.ToLowerInvariant()).ToHashSet();
            try
            {
                _box.Language = XmlLanguage.GetLanguage(language.Length > 0
                    ? language
                    : System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
                _box.Text = text;
                // The engine indexes the box's own text, so a copy is read back; when it differs
                // from the input, offsets would not fit the caller's string, and no findings are
                // added.
                var snap = _box.Text;
                // The guard stops the walk after 500 errors.
                int idx = _box.GetNextSpellingErrorCharacterIndex(0, LogicalDirection.Forward), guard = 0;
                while (idx >= 0 && guard++ < 500)
                {
                    int len = _box.GetSpellingErrorLength(idx);
                    // A zero length would never advance the search, so the walk stops.
                    if (len <= 0) break;
                    var word = snap.Substring(idx, len);
                    var suggestions = _box.GetSpellingError(idx)?.Suggestions.Take(5).ToList()
                                      ?? new List<string>();
                    // For example, "USB" is skipped as all caps, "iPhone" for an inner capital; a
                    // lone "I" is not skipped by the caps rule.
                    bool skipped = word.Any(char.IsDigit)
                                   || (word == word.ToUpperInvariant() && word.Length > 1)
                                   || word.Skip(1).Any(char.IsUpper)
                                   || skip.Contains(word.ToLowerInvariant());
                    if (!skipped && snap == text)
                    {
                        var message = suggestions.Count == 0
                            ? "\"" + word + "\" is not in the dictionary."
                            : $"\"{word}\" is not in the dictionary; did you mean \"{suggestions[0]}\"?";
                        findings.Add(WritingFinding.Make("spelling", WritingFinding.FindingKind.Spelling,
                            idx, idx + len, word, suggestions.FirstOrDefault(), message, suggestions));
                    }
                    // Searching from the error's end keeps the same error from being returned
                    // again.
                    idx = _box.GetNextSpellingErrorCharacterIndex(idx + len, LogicalDirection.Forward);
                }
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException
                                           or System.Runtime.InteropServices.COMException) { }
            return findings;
        }
    }
}
