/*
 * Holds one log event copied into a display-friendly shape, with a one-line summary used as the
 * list row text and a multi-line rendering of the attached context data.
 */
using System;
using System.Collections.Generic;

namespace MusicBeePlugin
{
    public class LogDisplayEntry
    {
        public DateTime Timestamp { get; set; }

        public string Category { get; set; }

        public string Level { get; set; }

        public string Message { get; set; }

        public string SourceFile { get; set; }

        public string EventType { get; set; }

        public int EventTypeValue { get; set; }

        public long SequenceNumber { get; set; }

        public Dictionary<string, object> Context { get; set; }

        /// <summary>
        /// The log panel's owner-drawn list paints this string for every row, so changing the
        /// format changes each visible line.
        /// </summary>
        public override string ToString()
        {
            return $"{Timestamp:HH:mm:ss} [{Category}] {Message}";
        }

        /// <summary>
        /// Each context pair becomes one indented line; TrimEnd strips the newline left by the last
        /// AppendLine.
        /// </summary>
        public string FormatContext()
        {
            if (Context == null || Context.Count == 0) return "(no context data)";

            var sb = new System.Text.StringBuilder();
            foreach (var kvp in Context)
            {
                var valueStr = kvp.Value?.ToString() ?? "(null)";
                // Long values are cut to 197 characters plus an ellipsis, so a 250-character value
                // shows as exactly 200 characters.
                if (valueStr.Length > 200) valueStr = valueStr.Substring(0, 197) + "...";
                sb.AppendLine($"  {kvp.Key}: {valueStr}");
            }
            return sb.ToString().TrimEnd();
        }
    }
}
