namespace Njord.Core
{
    /// <summary>
    /// The latest shipwright news from the server, one message at a time: NjordFirstBoat sets it,
    /// and the Shipwright panel shows it on its status line and clears it.
    /// </summary>
    public static class NjordShipwrightMessage
    {
        public static string Latest;
    }
}
