namespace CyveRio;

/// <summary>The game's display name.</summary>
public static class GameName
{
    public const string Top = "THE LAST";
    public const string Bottom = "FIGHT";
    public const string Full = "CyveRio";
    public const string Tagline = "OUR LAST CHANCE";
    public const string Phase = "BETA";
    /// <summary>
    /// Reads as "CyveRio (BETA)".
    /// </summary>
    public const string WindowTitle = $"{Full} ({Phase})";
}
