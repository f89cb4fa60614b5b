namespace DalviNex
{
    /// <summary>
    /// The Event of a MonitorLog row.
    /// </summary>
    public enum LogEvents
    {
        Up,
        Down,
        OldValue,
        NewValue
    }
}
