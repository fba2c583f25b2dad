namespace Njord.Core
{
    /// <summary>
    /// This machine's part in the session, as NjordRole decides it. Unknown is the default, and
    /// stays until ZNet exists.
    /// </summary>
    public enum NjordNetRole
    {
        Unknown,
        DedicatedServer,
        PlayerHost,
        Client
    }
}
