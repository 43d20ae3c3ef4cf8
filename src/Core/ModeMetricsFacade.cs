namespace Mode.Metrics
{
    /// <summary>The base of each framework's entry class.</summary>
    public abstract class ModeMetricsFacade
    {
    }
}
