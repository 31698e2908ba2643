namespace CyveRio.Launcher.Views.Controls;

/// <summary>How a label is cased: <see cref="AsWritten"/> leaves it exactly as written;
/// <see cref="Upper"/> uppercases it.</summary>
public enum TextCasing
{
    /// <summary>
    /// AsWritten is zero, so an unset TextCasing leaves labels unchanged.
    /// </summary>
    AsWritten,
    Upper,
}
