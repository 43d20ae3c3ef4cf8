using System;

namespace Mode.Metrics.Windows
{
    /// <summary>Where the app runs, read through delegates each time a batch is sent.</summary>
    internal class DesktopPlatform
    {
        internal string Framework { get; set; } = "";
        internal Func<(int Width, int Height)> ScreenSize { get; set; } = () => (0, 0);
        internal Func<(int Width, int Height)> ViewportSize { get; set; } = () => (0, 0);
        internal Func<double> Scale { get; set; } = () => 1;
    }
}
