namespace mb_clouseau.Managers
{
    /// <summary>
    /// Session state shared by the plug-in's start and its log views.
    /// </summary>
    public class StateManager
    {
        /// <summary>
        /// Notifications received from MusicBee this session.
        /// </summary>
        public long TotalEventCount { get; set; }
    }
}
