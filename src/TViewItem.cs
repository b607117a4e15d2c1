namespace TView
{
    /// <summary>
    /// The base of every item that a device download or a chart curve yields.
    /// </summary>
    public abstract class TViewItem
    {
    }
}
