using System;
using System.Collections.Generic;

namespace Mode.Metrics
{
    /// <summary>What capture found about a clicked element.</summary>
    internal sealed class ElementInfo
    {
        public string Type { get; set; } = "";
        public string? Role { get; set; }
        public string? Text { get; set; }
        public string? Name { get; set; }
        public string? Label { get; set; }
        /// <summary>Whether the element takes typed input.</summary>
        public bool Field { get; set; }
        /// <summary>The element's ancestors, the window first.</summary>
        public IReadOnlyList<(string Type, string? Name)> Path { get; set; } = Array.Empty<(string, string?)>();
    }
}
