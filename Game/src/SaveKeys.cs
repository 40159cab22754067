/// <summary>
/// Gathers the string constants used as save-entry names in one place. Not every stored key is
/// listed here: FBHelper builds its keys from the Facebook user id plus fixed suffixes. Because
/// these are const strings, each value is copied into referencing code at compile time, so changing
/// one needs every user rebuilt. Renaming a constant changes no stored string, while changing a
/// value changes what every caller passes.
/// </summary>
public class SaveKeys
{
    /// <summary>
    /// Values mix short codes with readable words; only the string itself is passed on, never the
    /// constant's name.
    /// </summary>
    public const string CONSENT = "cs2";
    public const string PRIVACY_ACCEPT = "pvag";
    public const string UID = "uid";

	public const string ClientTime = "ctime";
    public const string DeviceId = "DeviceId";
	
    public const string MuteMusic = "MuteMusic";
    public const string MuteEffect = "MuteEffect";

    public const string UserInfo = "UserInfo";

    public const string PushNotiOn = "PushNotiOn";
    public const string IAPLogs = "iapLogs";
    public const string CoinLogs = "clogs";
    public const string LatestLevelPath = "lastestLevelPath";
    public const string AppVer = "appVer";
    public const string ServerAppVer = "serverAppVer";
    public const string ServerMaxLevel = "serverMaxLV";
    public const string LevelVer = "levelVer";
    public const string AppVerContent = "appVerContent";
    public const string AppVerPopupTime = "appVerPopupTime";
    public const string LastAppConfirmVer = "lastAppConfirmVer";
    public const string ShowedRateCount = "showed_rate_count";
    public const string ShowedRateTime = "showed_rate_time";
    public const string FirstLaunchTime = "first_launch_time";
    public const string UserType = "ut";
	public const string LauchTime = "launchtime";
    public const string WeekendRewardTime = "weekend_reward_time";
    public const string CollectedCReward = "collectedCReward";
    public const string FirstNoti = "firstNoti";
    
    /// <summary>
    /// dbi2, dbi2s and dbi2sn each extend the one before, so these keys differ only when compared
    /// as whole strings.
    /// </summary>
    public const string GotDailyBonus = "gdb2";
    public const string LastDailyBonus2 = "ldb2";
    public const string NewbiDailyBonus = "ndb2";
    public const string DailyBonusIdx = "dbi2";
    public const string DailyBonusSubIdx = "dbi2s";
    public const string SetDailyBonusNoti = "dbi2sn"; //last set daily bonus noti
    
    public const string UpdateRef = "updateRef";

    public const string AutoLoginGameCenter = "atGameCenter";

    public const string LastBonusMessageTime = "ltbmTime";

    public const string BlockedRatePopup = "brp";
    public const string RateEndTime = "rpe";
    public const string BlockedRate = "br";

    /// <summary>
    /// These four values differ by a few letters; a typo still compiles and simply names another
    /// key.
    /// </summary>
    public const string AdRewardTutorialLife3 = "adrtclt";
    public const string AdRewardTimeCoin100 = "adrtc100";
    public const string AdRewardIntervalCoin100 = "adric100";
    public const string AdRewardCountCoin100 = "adrcc100";

    public const string NotFirstLimitedOffer = "nfltoffer";
    public const string VIPLimitedOfferTime = "ltvipoffert";
    public const string LimitedTimeOffer = "ltoffer";
    public const string LimitedTimeOfferEndTime = "ltoffert";
    public const string VIPPurchased = "vipp";

    public const string ULivesTime = "ulivesTime";

	public const string VIPTime = "vipTime";
    public const string VIPOfferTime = "vipot";

    //wt
    public const string WtLastRecordWeek = "wtlrw";
    /// <summary>
    /// Its value is a prefix of the other four values in this group, so matching must be exact.
    /// </summary>
    public const string WtScore = "wt";
    public const string WtLvType = "wtlv";
    public const string WtLastSent = "wtls";
    public const string WtGotRewards = "wtrd";

    public const string ShowedTutorialLobby = "showed_tutorial_lobby";
    public const string ShowedTutorialWt = "stwt";
   
    public const string ULivesOfferTime = "uoft";
    public const string ItemOfferTime = "ioft";
    public const string FlagFreeCoinTime = "ffct";
    public const string DropGiftTime = "dgt";
}
