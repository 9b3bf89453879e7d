namespace AlviDex;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// A minimal server-sent-events framer. The router streams `text/event-stream`
/// on the chat route.
///
/// We hand-roll it rather than pulling binary frames or dropping to a third party: the framing
/// rules are tiny and well specified (https://html.spec.whatwg.org/multipage/server-sent-events.html).
public sealed class SseParser {
    private readonly StringBuilder _buffer = new StringBuilder();

    /// Feed a chunk of decoded text and get back any complete event payloads it finished.
    public List<string> Feed(String chunk) {
        // `\r\n` normalizes to `\n` so a single scan handles the terminator; without this,
        // a `\r\n\r\n` wouldn't match the blank-line check and an event would stall forever.
        // The whole buffer is normalized, so a pair split across two chunks is caught too.
        _buffer.Append(chunk).Replace("\r\n", "\n");

        var payloads = new List<string>();
        while (true) {
            String current = _buffer.ToString();
            int range = current.IndexOf("\n\n", StringComparison.Ordinal);
            if (range < 0)
                break;

            String frame = current.Substring(0, range);
            // The `+ 2` drops the blank line that ended the frame, so the next scan starts at the
            // following frame.
            _buffer.Remove(0, range + 2);

            // Only `data:` lines count; `event:`, `id:` and comment lines are dropped. Exactly one
            // leading space is stripped, so "data:  x" gives " x".
            var lines = frame.Split('\n').Where(line => line.StartsWith("data:", StringComparison.Ordinal)).Select(line => {
                String text = line["data:".Length..];
                return text.StartsWith(' ') ? text[1..] : text;
            }).ToList();

            // A frame with no data lines, such as a lone comment, yields no payload.
            if (lines.Count > 0)
                payloads.Add(String.Join("\n", lines));
        }

        return payloads;
    }

    /// Drain anything left once the connection closes.
    public List<string> Flush() {
        if (_buffer.Length == 0)
            return new List<string>();
        // Appending a blank line ends a trailing frame that never got its terminator.
        var remaining = Feed("\n\n");
        _buffer.Clear();
        return remaining;
    }
}
