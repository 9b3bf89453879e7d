using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FendaRex;

/// <summary>
/// What a chat answer uses of Markdown: paragraphs, headings, bullet and numbered lists, fenced
/// code, inline code, bold and italic. The result is a read-only document, so the text selects.
/// </summary>
static class Markdown
{
    static readonly Regex Heading = new(@"^(#{1,6})\s+(.*)$");
    static readonly Regex Bullet = new(@"^\s*[-*+]\s+(.*)$");
    static readonly Regex Numbered = new(@"^\s*(?<n>\d+)[.)]\s+(.*)$");
    /// <summary>
    /// Alternation order matters: code spans come first so markup inside backticks stays literal;
    /// ** comes before * so bold isn't read as two italics. Underscore italics need non-word edges,
    /// so snake_case stays plain.
    /// </summary>
    static readonly Regex Inline = new(@"`([^`]+)`|\*\*(.+?)\*\*|__(.+?)__|\*(.+?)\*|(?<!\w)_(.+?)_(?!\w)");

    public static UIElement Render(string text)
    {
        var doc = new FlowDocument { PagePadding = new Thickness(0), FontSize = 14 };
        Paragraph? paragraph = null;
        List? list = null;
        List<string>? code = null;

        foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            // Any text after the backticks is ignored; an opening fence ends the open paragraph
            // and list.
            if (line.TrimStart().StartsWith("```"))
            {
                if (code is null) { code = []; paragraph = null; list = null; }
                else { doc.Blocks.Add(Code(code)); code = null; }
                continue;
            }
            // Lines inside a fence keep their raw form, including trailing spaces.
            if (code is not null) { code.Add(raw); continue; }
            // A blank line ends the paragraph and list, so the next text starts a new block.
            if (line.Trim().Length == 0) { paragraph = null; list = null; continue; }

            if (Heading.Match(line) is { Success: true } h)
            {
                // Size is 22 − 2 × level, at least 14: # gives 20, ## 18, ### 16, #### and deeper
                // 14.
                var block = Inlines(new Paragraph { FontWeight = FontWeights.SemiBold, FontSize = Math.Max(14, 22 - 2 * h.Groups[1].Length), Margin = new Thickness(0, 8, 0, 4) }, h.Groups[2].Value);
                doc.Blocks.Add(block);
                paragraph = null; list = null;
                continue;
            }
            var bullet = Bullet.Match(line);
            // Bullets are tried first; for them the empty match makes the start parse fail, so
            // StartIndex is 1.
            var numbered = bullet.Success ? Match.Empty : Numbered.Match(line);
            if (bullet.Success || numbered.Success)
            {
                var style = bullet.Success ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal;
                // A marker style change starts a new list. A numbered list starts at its first
                // item's number, e.g. "3. x" gives 3; later numbers are ignored.
                if (list is null || list.MarkerStyle != style)
                {
                    list = new List { MarkerStyle = style, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(20, 0, 0, 0),
                        StartIndex = int.TryParse(numbered.Groups["n"].Value, out var start) && start > 0 ? start : 1 };
                    doc.Blocks.Add(list);
                }
                list.ListItems.Add(new ListItem(Inlines(new Paragraph { Margin = new Thickness(0) }, (bullet.Success ? bullet : numbered).Groups[1].Value)));
                paragraph = null;
                continue;
            }
            // A plain line ends a list; consecutive plain lines share one paragraph, joined by
            // line breaks.
            list = null;
            if (paragraph is null)
            {
                paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                doc.Blocks.Add(paragraph);
            }
            else paragraph.Inlines.Add(new LineBreak());
            Inlines(paragraph, line);
        }
        if (code is not null) doc.Blocks.Add(Code(code));   // an unclosed fence while streaming

        var view = new RichTextBox
        {
            Document = doc, IsReadOnly = true, IsDocumentEnabled = true,
            BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0),
        };
        // A resource reference, so the text color follows theme changes.
        view.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        return view;
    }

    static Paragraph Code(List<string> lines)
    {
        var p = new Paragraph(new Run(string.Join("\n", lines))) { FontFamily = Ui.Mono, FontSize = 12.5, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8) };
        p.SetResourceReference(Block.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        return p;
    }

    static Paragraph Inlines(Paragraph p, string text)
    {
        var at = 0;
        foreach (Match m in Inline.Matches(text))
        {
            // Text between matches goes in as plain runs.
            if (m.Index > at) p.Inlines.Add(new Run(text[at..m.Index]));
            if (m.Groups[1].Success) p.Inlines.Add(new Run(m.Groups[1].Value) { FontFamily = Ui.Mono });
            else if (m.Groups[2].Success || m.Groups[3].Success) p.Inlines.Add(new Bold(new Run(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value)));
            else p.Inlines.Add(new Italic(new Run(m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value)));
            at = m.Index + m.Length;
        }
        if (at < text.Length) p.Inlines.Add(new Run(text[at..]));
        return p;
    }
}
