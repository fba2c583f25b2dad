// Stand-in for the game's UserInfo (not the real game code): who is playing on this machine; only the platform
// user id is read (by reflection).
public partial class UserInfo
{
    public string UserId;

    public static UserInfo GetLocalUser() => new UserInfo { UserId = "StandIn_" + ZDOMan.GetSessionID() };
}
