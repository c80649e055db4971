/*
 * Splits a byte stream into complete top-level JSON object strings. It keeps state across Feed
 * calls, so an object or a multi-byte UTF-8 character may arrive split over several reads. It
 * tracks brace and bracket depth outside strings, ignoring brackets inside quoted text and the
 * character after a backslash, and cuts a frame when the depth returns to zero.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NroProtocol
{
    public class JsonObjectFrames
    {
        private readonly StringBuilder pending = new StringBuilder();
        /// <summary>
        /// A stateful decoder holds incomplete UTF-8 sequences between calls; throwOnInvalid makes
        /// malformed bytes throw.
        /// </summary>
        private readonly Decoder utf8 = new UTF8Encoding(false, true).GetDecoder();
        /// <summary>
        /// Index of the current object's '{' in pending, or -1 between objects; scanned is the next
        /// index to examine, so resumed calls do not rescan.
        /// </summary>
        private int start = -1;
        private int scanned;
        private int depth;
        private bool quoted;
        private bool escaped;

        public List<string> Feed(byte[] bytes, int count)
        {
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
            pending.Append(chars, 0, utf8.GetChars(bytes, 0, count, chars, 0));
            if (pending.Length > 65536)
            {
                throw new InvalidDataException("Gói tin IXSATIA quá lớn.");
            }
            var frames = new List<string>();
            while (scanned < pending.Length)
            {
                char current = pending[scanned];
                if (start < 0)
                {
                    if (!char.IsWhiteSpace(current))
                    {
                        // Only whitespace may come between objects; anything else, including a
                        // top-level array, throws.
                        if (current != '{')
                        {
                            throw new InvalidDataException("Gói tin IXSATIA không phải JSON object.");
                        }
                        start = scanned;
                        depth = 1;
                    }
                }
                else if (quoted)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (current == '\\')
                    {
                        escaped = true;
                    }
                    else if (current == '"')
                    {
                        quoted = false;
                    }
                }
                else if (current == '"')
                {
                    quoted = true;
                }
                else if (current == '{' || current == '[')
                {
                    depth++;
                }
                else if (current == '}' || current == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // Example: with pending holding {"a":1}{ this adds {"a":1} and leaves "{".
                        // scanned is reset to -1 and becomes 0 after the increment, so scanning
                        // resumes at that brace.
                        frames.Add(pending.ToString(start, scanned - start + 1));
                        pending.Remove(0, scanned + 1);
                        scanned = -1;
                        start = -1;
                    }
                }
                scanned++;
            }
            // With no object in progress, only whitespace can remain, so it is dropped.
            if (start < 0)
            {
                pending.Clear();
                scanned = 0;
            }
            return frames;
        }
    }
}
