/*
 * Holds an error body read from the service and turns it into one readable message through Format,
 * which gathers the title, the detail and each per-field error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace WelreNex.MikroKasa.PrireTra.Api
{
    [DataContract]
    public sealed class ProblemDetails
    {
        [DataMember(Name = "type", EmitDefaultValue = false, Order = 1)]
        public string Type { get; set; }

        [DataMember(Name = "title", EmitDefaultValue = false, Order = 2)]
        public string Title { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false, Order = 3)]
        public int? Status { get; set; }

        [DataMember(Name = "detail", EmitDefaultValue = false, Order = 4)]
        public string Detail { get; set; }

        [DataMember(Name = "instance", EmitDefaultValue = false, Order = 5)]
        public string Instance { get; set; }

        [DataMember(Name = "errors", EmitDefaultValue = false, Order = 6)]
        public Dictionary<string, string[]> Errors { get; set; }

        /// <summary>
        /// Returns null rather than an empty string when nothing is printable. For example, Title
        /// "Invalid" with Errors {"amount": [" too big ", ""]} yields "Invalid" and "amount: too
        /// big", joined by Environment.NewLine.
        /// </summary>
        public string Format()
        {
            var lines = new List<string>();
            AddLine(lines, Title);
            AddLine(lines, Detail);

            // A null Errors dictionary or a null message array counts as empty, and blank messages
            // are dropped. A blank key gives the trimmed message alone.
            foreach (var item in Errors ?? new Dictionary<string, string[]>())
            foreach (var message in (item.Value ?? new string[0]).Where(m => !string.IsNullOrWhiteSpace(m)))
                lines.Add(string.IsNullOrWhiteSpace(item.Key) ? message.Trim() : item.Key + ": " + message.Trim());

            return lines.Count == 0 ? null : string.Join(System.Environment.NewLine, lines);
        }

        private static void AddLine(List<string> lines, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(text.Trim());
        }
    }
}
