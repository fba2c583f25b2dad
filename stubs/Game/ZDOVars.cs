// Stand-in for the game's ZDOVars (not the real game code): the hashed keys of the values objects keep in their
// ZDO, under plain names of this stand-in's own.
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "bodyVel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "bodyAVel".GetStableHashCode();
    public static readonly int s_relPosHash = "relPos".GetStableHashCode();
    public static readonly int s_relRotHash = "relRot".GetStableHashCode();
    public static readonly int s_velRelHash = "velRel".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
}
