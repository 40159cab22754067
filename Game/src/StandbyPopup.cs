/// <summary>
/// Carries pending popup requests between screens; VConflict is true when server data has a higher
/// version than the local user's.
/// </summary>
public class StandbyPopup {
    public bool UnlockEpisode = false;
    public bool NoLife = false;
    public WeeklyTourManager.RewardInfo WtReward;
    public System.Collections.Generic.List<GiftInfo> Gift = new System.Collections.Generic.List<GiftInfo>();
    public bool VConflict { get { return UserInfo.ServerData != null && UserInfo.ServerData.Version > UserInfo.Instance.Version; } }
}
