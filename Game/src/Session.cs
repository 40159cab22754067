/*
 * Holds the state of the current play session in one shared instance, including level mode, A/B
 * group, daily bonus timing and buffered Christmas gifts. Static helpers decide ad targeting from
 * UserInfo and read or write flags through SaveHelper. A level config is found from a path name
 * built from the mode. It is read from a downloaded file when the level is served remotely, or
 * else from bundled resources, then validated and cached by path. Reset replaces the instance and
 * draws the A/B group again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MiniJSONLib;
using UnityEngine;

public class Session {
	public enum LevelMode {
		Normal = 0,
		WeeklyTour = 1,
		Test = 2,
	};

	public enum LevelType {
		Turn = 0, // 제한이 턴(이동횟수)로 제한
		Time = 1, // 제한이 시간 단위로 제한
	};

	public const int WeeklyTourLevel = 1000000;

	public int playCount;
	public int playedCount;

	public bool testMode;
	public LevelMode levelMode;
	public LevelType levelType;
	public int level;
	public bool clearedLevel;
	public int moves;

	public bool forceUpdate;
	public bool appConfirm;

	bool _dailyBonus;
	public float dailyBonusTime;
	public bool dailyBonus { 
		// True only when the flag is set and more than 12 hours (43200 seconds) have passed since
		// dailyBonusTime.
		get { return _dailyBonus && Util.NowUnixTimeStamp() - dailyBonusTime > 12 * 3600; }
		set { _dailyBonus = value; }
	}

	public string firstSpecialOffer;
	public float lastLoginTime;

	public static bool IsBannerTarget() {
		if (UserInfo.Instance == null) {
			return false;
		}

		// Abusers always get banners, even if they have paid.
		if (UserInfo.Instance.Abuser) {
			return true;
		}
		if (UserInfo.Instance.IsPaidUser) { // 결제 이력이 없는 유저에게만 광고
			return false;
		}

		// 레벨 상관없이 광고 보이기
		return true;
	}


	public static bool OnlyLobbyBanner() {
		return false;
	}

	public static bool IsWeeklyTourMode() {
		return Instance.levelMode == LevelMode.WeeklyTour;
	}
	public static bool IsTimeAttackLevel() {
		return Instance.levelType == LevelType.Time;
	}

	public static int InterstitialTargetLevel = 10;
	public static bool IsInterstitialTarget() {
		if (UserInfo.Instance == null) {
			return false;
		}

		if (UserInfo.Instance.Abuser) {
			return true;
		}

		if (UserInfo.Instance.IsPaidUser) { // 결제 이력이 없는 유저에게만 광고
			return false;
		}
		// Unpaid users see interstitials only above level 10, so a user at level 10 is not a
		// target.
		return UserInfo.Instance.Level > InterstitialTargetLevel;
	}

	static int BannerLevel = 3;
	public static int InterstitialCount = 0;

	private static Session _instance = new Session();

	/// <summary>
	/// True while a persisted offer id is one of IAPItemID.LimitedTimeOffers and its stored expiry
	/// is still in the future. The test Facebook account gets a fresh random offer, expiring one
	/// hour from now, on every read.
	/// </summary>
	public bool limitedTimeOffer {
		get {
			if (FBHelper.Instance.IsLoggedIn()) {
				if (FBHelper.Instance.FBID == "TEST_FACEBOOK_USER_ID") {
					SaveHelper.Instance.Put("ltoffer", IAPItemID.LimitedTimeOffers[Util.Random(0, IAPItemID.LimitedTimeOffers.Length - 1)], true);
					SaveHelper.Instance.Put("ltoffert", Util.NowUnixTimeStamp() + 3600L, true); // 1시간
					return true;
				}
			}

			string offer = SaveHelper.Instance.GetString("ltoffer");
			if (string.IsNullOrEmpty(offer)) {
				return false;
			}
			bool valid = false;
			for (int i = 0; i < IAPItemID.LimitedTimeOffers.Length; i++) {
				if (offer == IAPItemID.LimitedTimeOffers[i]) {
					valid = true;
					break;
				}
			}
			if (!valid) {
				return false;
			}
			bool show = SaveHelper.Instance.GetLong("ltoffert") > Util.NowUnixTimeStamp();
			// Expired offers are removed from storage, so later reads return false at once.
			if (!show) {
				SaveHelper.Instance.Remove("ltoffer", true);
				SaveHelper.Instance.Remove("ltoffert", true);
			}
			return show;
		}
	}

	public static void Reset(bool resetInstance = true) {
		if (resetInstance)
			_instance = new Session();
		// Draws the A/B group even when the existing instance is kept.
		_instance.AB = Util.Random(0, 1) == 0 ? "A" : "B";
	}

	public static void ResetLevelMode() {
		Instance.testMode = false;
		Instance.levelType = LevelType.Turn;
		Instance.levelMode = LevelMode.Normal;
	}

	public static Session Instance { get { return _instance; } }

	public List<string> startItems = new List<string>();

	public StandbyPopup standbyPopup = new StandbyPopup();

	public bool firstLaunch;
	public bool autoStarted;
	public string AB = "A";
	public bool LevelCompleted;
	public bool A { get { return AB == "A"; } }
	public static bool PrivacyAgreed { 
		get {
			// For these device languages agreement is assumed without checking the stored flag.
			if (Application.systemLanguage == SystemLanguage.Japanese || Application.systemLanguage == SystemLanguage.Russian 
				|| Application.systemLanguage == SystemLanguage.ChineseSimplified || Application.systemLanguage == SystemLanguage.ChineseTraditional
				|| Application.systemLanguage == SystemLanguage.Indonesian || Application.systemLanguage == SystemLanguage.Thai
				|| Application.systemLanguage == SystemLanguage.Vietnamese || Application.systemLanguage == SystemLanguage.Arabic) {
				return true;
			}
			return SaveHelper.Instance.GetBool("pvag");
		}
		set {
			SaveHelper.Instance.Put("pvag", value, true);
		}
	}

	public const int ChristmasMinLevel = 30;
	public const int ChristmasTourLevel = 850;
	public static List<int> ChristmasGiftTurn = new List<int>();
	public static List<int> ChristmasGiftCollected = new List<int>();
	public static List<int> ChristmasGiftSaved = new List<int>(); // ChristmasGiftCollected에 게임 저장시 저장

	public static void ResetChristmasGift() {
		ChristmasGiftTurn.Clear();
		ChristmasGiftCollected.Clear();
		ChristmasGiftSaved.Clear();
	}

	/// <summary>
	/// Commits collected gifts once: each id not yet in ChristmasGiftSaved is marked saved. Only
	/// ids ChristmasQuest has not already collected are announced to ChristmasQuestPopup and
	/// collected, and everything is saved in a single call at the end.
	/// </summary>
	public static void SaveChristmasGift() {
		if (ChristmasGiftCollected.Count == 0) {
			return;
		}
		for (int i = 0; i < ChristmasGiftCollected.Count; i++) {
			// A duplicate id in ChristmasGiftCollected is skipped because its first pass already
			// added it to ChristmasGiftSaved.
			if (ChristmasGiftSaved.IndexOf(ChristmasGiftCollected[i]) < 0) {
				if (!ChristmasQuest.IsCollected(ChristmasGiftCollected[i])) {
					ChristmasQuestPopup.NewObjects.Add(ChristmasGiftCollected[i]);
					ChristmasQuest.Collect(ChristmasGiftCollected[i], false);
				}
				ChristmasGiftSaved.Add(ChristmasGiftCollected[i]);
			}
		}
		SaveHelper.Instance.Save(null);
	}

	public string ValidateLevel(string text) {
		string error;
		var result = Common.ValidateJson(text, out error, "AndroidIOSWeb");
		// The error text from ValidateJson is discarded; callers only see null on failure.
		if (result == null) {
			return null;
		}
		return result;
	}

	/// <summary>
	/// Builds the resource name from mode and number: level 12 becomes "12" in normal mode, "wt12"
	/// or "wtt12" in a weekly tour depending on Instance's level type, and "test12" otherwise.
	/// </summary>
	public Config.Level GetLevelConfig(int level, LevelMode type) {
		string path = null;
		if (type == LevelMode.Normal) {
			path = level.ToString();
		} else if (type == LevelMode.WeeklyTour) {
			if (IsTimeAttackLevel()) {
				path = "wtt" + level;
			} else {
				path = "wt" + level;
			}
		} else {
			path = "test" + level;
		}
		return GetLevelConfig(path);
	}
	public Config.Level GetWeeklyTourConfig(int idx, List<string> exceptLevels = null) {
		string path = null;
		path = Config.WTMeta.Instance.GetTurnPath();
		// Draws up to 100 times to avoid an excluded path; if every draw hits an excluded path,
		// one more draw is used as is, so a repeat can still happen.
		if (exceptLevels != null && exceptLevels.IndexOf(path) > -1) {
			bool found = false;
			for (int i = 0; i < 100; i++) { // 중복된 레벨을 방지
				path = Config.WTMeta.Instance.GetTurnPath();
				if (exceptLevels.IndexOf(path) < 0) {
					found = true;
					break;
				}
			}
			if (!found) {
				path = Config.WTMeta.Instance.GetTurnPath();
			}
		}
		return GetLevelConfig(path);
	}

	public Config.Level GetWeeklyTourTimeAttackConfig(int idx, List<string> exceptLevels = null) {
		string path = null;
		path = Config.WTMeta.Instance.GetTimeAttackPath();
		if (exceptLevels != null && exceptLevels.IndexOf(path) > -1) {
			bool found = false;
			for (int i = 0; i < 100; i++) { // 중복된 레벨을 방지
				path = Config.WTMeta.Instance.GetTimeAttackPath();
				if (exceptLevels.IndexOf(path) < 0) {
					found = true;
					break;
				}
			}
			if (!found) {
				path = Config.WTMeta.Instance.GetTimeAttackPath();
			}
		}
		return GetLevelConfig(path);
	}

	public bool InvalidLevelConfig = false; 
	Config.Level _lastLevelConfig = null;
	public Config.Level GetLevelConfig(string path) {
		// Returns the cached config for the same path unless InvalidLevelConfig was set, which
		// forces a reload and is then cleared.
		if (!InvalidLevelConfig && _lastLevelConfig != null && _lastLevelConfig.path == path) {
			return _lastLevelConfig;
		}
		InvalidLevelConfig = false;
		
		string text = null;
		if (Config.Meta.Instance.IsServerLevel(path)) {
			if (System.IO.File.Exists(System.IO.Path.Combine(Common.LevelPath, path + ".json"))) {
				text = ValidateLevel(System.IO.File.ReadAllText(System.IO.Path.Combine(Common.LevelPath, path + ".json")));
			}
		} 
		// A missing or invalid downloaded file falls back to the bundled copy under levels/.
		if (text == null) {
			var textAsset = UnityEngine.Resources.Load<TextAsset>("levels/" + path);
			if (textAsset != null) {
				text = ValidateLevel(textAsset.text);
				UnityEngine.Resources.UnloadAsset(textAsset);
			}
		}
		if (text == null) {
			return null;
		}
		// Returns null when neither source yields valid text, and the cache keeps its previous
		// config in that case.
		_lastLevelConfig = new Config.Level(Json.Deserialize(text) as IDictionary);
		_lastLevelConfig.path = path;
		return _lastLevelConfig;
	}
}
