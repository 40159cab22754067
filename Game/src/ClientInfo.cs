using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What this build and device are: the device id, versions, the levels and episodes in the build,
/// and the two level-bonus tracks (a reward for finishing each run of levels).
/// </summary>
public static class ClientInfo
{
	/// <summary>
	/// Levels per episode (album page and lobby background).
	/// </summary>
	public const int EpisodeLevels = 5;

	private static string _deviceId;
	private static string _userAgent;

	/// <summary>
	/// Made once per install and kept under SaveKeys.DeviceId.
	/// </summary>
	public static string DeviceId {
		get {
			if (_deviceId == null) {
				InitStatic();
			}
			return _deviceId;
		}
	}

	public static string UserAgent {
		get {
			if (_userAgent == null) {
				_userAgent = "Match3/" + Application.version + " (" + Environment.OSVersion.VersionString + ")";
			}
			return _userAgent;
		}
	}

	public static void InitStatic()
	{
		_deviceId = SaveHelper.Instance.GetString(SaveKeys.DeviceId);
		if (string.IsNullOrEmpty(_deviceId)) {
			_deviceId = Guid.NewGuid().ToString("N");
			SaveHelper.Instance.Put(SaveKeys.DeviceId, _deviceId, true);
		}
	}

	/// <summary>
	/// The newest app version the server has told about (SaveKeys.ServerAppVer), else this one.
	/// </summary>
	public static string LatestVersion {
		get {
			string v = SaveHelper.Instance.GetString(SaveKeys.ServerAppVer);
			return string.IsNullOrEmpty(v) ? Application.version : v;
		}
	}

	public static bool IsUpdatesAvailable()
	{
		return CompareVersion(LatestVersion, Application.version) > 0;
	}

	/// <summary>
	/// Compares dotted versions part by part as numbers ("1.10" > "1.9").
	/// </summary>
	public static int CompareVersion(string a, string b)
	{
		string[] pa = (a ?? string.Empty).Split('.');
		string[] pb = (b ?? string.Empty).Split('.');
		for (int i = 0; i < Math.Max(pa.Length, pb.Length); ++i) {
			int na = 0, nb = 0;
			if (i < pa.Length) int.TryParse(pa[i], out na);
			if (i < pb.Length) int.TryParse(pb[i], out nb);
			if (na != nb) {
				return na < nb ? -1 : 1;
			}
		}
		return 0;
	}

	/// <summary>
	/// The highest level bundled with this build (from Config.Meta).
	/// </summary>
	public static int MaxLevel {
		get { return Config.Meta.Instance.MaxLevel; }
	}

	public static int MaxEpisode {
		get { return ToEpisode(MaxLevel); }
	}

	/// <summary>
	/// Levels 1-5 are episode 1, 6-10 episode 2, and so on.
	/// </summary>
	public static int ToEpisode(int level)
	{
		if (level < 1) {
			return 1;
		}
		return (level - 1) / EpisodeLevels + 1;
	}

	public static string MinEpisodeLevelStr(int episode)
	{
		return ((episode - 1) * EpisodeLevels + 1).ToString();
	}

	public static string MaxEpisodeLevelStr(int episode)
	{
		return (episode * EpisodeLevels).ToString();
	}

	/// <summary>
	/// Backgrounds of episodes after the first two are downloaded from the game server, not
	/// bundled: a .7z holding the picture in a Cats file.
	/// </summary>
	public static string ExternalEpisodeBGPath(int episode)
	{
		return ReqManager.ServerUrl + "episode/bg_" + episode + ".7z";
	}

	// Level-bonus tracks: bonus i is for finishing levels (end[i-1], end[i]] and gives coin[i].
	// Track 2 (new players) starts with shorter runs.
	private static readonly int[] _bonusEnd = { 20, 40, 60, 80, 100 };
	private static readonly int[] _bonusCoin = { 100, 150, 200, 250, 300 };
	private static readonly int[] _bonusEnd2 = { 10, 20, 40, 60, 80, 100 };
	private static readonly int[] _bonusCoin2 = { 50, 100, 150, 200, 250, 300 };

	public static GiftInfo GetLevelBonus(int idx) { return LevelBonus(_bonusCoin, idx); }
	public static GiftInfo GetLevelBonus2(int idx) { return LevelBonus(_bonusCoin2, idx); }
	public static int GetLevelBonusIndex(int lv) { return LevelBonusIndex(_bonusEnd, lv); }
	public static int GetLevelBonusIndex2(int lv) { return LevelBonusIndex(_bonusEnd2, lv); }
	public static int GetMinLevelBonusIdx(int lv, int from) { return MinLevelBonusIdx(_bonusEnd, lv, from); }
	public static int GetMinLevelBonusIdx2(int lv, int from) { return MinLevelBonusIdx(_bonusEnd2, lv, from); }
	public static int GetLevelBonusStartLevel(int idx) { return LevelBonusStart(_bonusEnd, idx); }
	public static int GetLevelBonusStartLevel2(int idx) { return LevelBonusStart(_bonusEnd2, idx); }
	public static int GetLevelBonusEndLevel(int idx) { return LevelBonusEnd(_bonusEnd, idx); }
	public static int GetLevelBonusEndLevel2(int idx) { return LevelBonusEnd(_bonusEnd2, idx); }

	/// <summary>
	/// null past the end of the track.
	/// </summary>
	static GiftInfo LevelBonus(int[] coins, int idx)
	{
		if (idx < 0 || idx >= coins.Length) {
			return null;
		}
		var gift = new GiftInfo();
		gift.code = "lvbonus";
		return gift.Add("coin", coins[idx]);
	}

	/// <summary>
	/// The bonus whose run holds level lv, -1 past the end.
	/// </summary>
	static int LevelBonusIndex(int[] ends, int lv)
	{
		for (int i = 0; i < ends.Length; ++i) {
			if (lv <= ends[i]) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// For a player now at level lv (levels below it finished): `from` when bonus `from` is earned,
	/// else from - 1, so one bonus is handed out at a time.
	/// </summary>
	static int MinLevelBonusIdx(int[] ends, int lv, int from)
	{
		if (from >= 0 && from < ends.Length && lv > ends[from]) {
			return from;
		}
		return from - 1;
	}

	static int LevelBonusStart(int[] ends, int idx)
	{
		if (idx <= 0) {
			return 1;
		}
		return ends[Math.Min(idx, ends.Length) - 1] + 1;
	}

	static int LevelBonusEnd(int[] ends, int idx)
	{
		if (idx < 0) {
			return 0;
		}
		return ends[Math.Min(idx, ends.Length - 1)];
	}
}
