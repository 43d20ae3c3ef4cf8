using System;

namespace Mode.Metrics
{
    /// <summary>Settings passed to Setup.</summary>
    public sealed class ModeOptions
    {
        /// <summary>Where batches are posted.</summary>
        public Uri? Endpoint { get; set; }
    }
}
