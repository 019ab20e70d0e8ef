namespace MusicBeePlugin.Clouseau.Core
{
    public class UISettings
    {
        /// <summary>
        /// Starts non-null, so a fresh instance needs no null check.
        /// </summary>
        public PanelSettings Panel { get; set; } = new PanelSettings();
    }

    /// <summary>
    /// Dock panel settings.
    /// </summary>
    public class PanelSettings
    {
    }
}
