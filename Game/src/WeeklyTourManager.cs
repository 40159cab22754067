using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Weekly tournament state from the server: this week's ranks, the player's own rank and the
/// reward of a finished week, which waits in Session.standbyPopup.WtReward until collected.
/// </summary>
public class WeeklyTourManager
{
	public class RankInfo
	{
		public long uid;
		public string fbid;
		public string uname;
		/// <summary>
		/// 1 = first; 0 when the player has no score this week.
		/// </summary>
		public int rank;
		public int score;
		public int level;
	}

	public class RewardInfo
	{
		/// <summary>
		/// The server's id of the reward, sent back when it is collected.
		/// </summary>
		public long id;
		public int rank;
		public GiftInfo reward;
	}

	/// <summary>
	/// The player's entry of this week (score = best score sent with the profile upload).
	/// </summary>
	public static RankInfo MyRank = new RankInfo();

	/// <summary>
	/// This week's leaderboard, best first (for WtLeaderboardPopup).
	/// </summary>
	public static List<RankInfo> Ranks = new List<RankInfo>();

	/// <summary>
	/// Asks the server for the ranks and any reward not yet collected; the first one becomes
	/// Session.standbyPopup.WtReward. Unless forced, nothing is asked while a reward waits.
	/// </summary>
	public static void CheckRewards(bool force)
	{
		if (!force && Session.Instance.standbyPopup.WtReward != null)
			return;

		ReqManager.Instance.GetWeeklyTourRanks((IDictionary ret) =>
		{
			if (!ReqManager.IsOk(ret))
				return;

			IList ranks = JsonUtil.Get<IList>(ret, "ranks");
			if (ranks != null)
			{
				Ranks.Clear();
				for (int i = 0; i < ranks.Count; i++)
				{
					RankInfo info = ToRankInfo(JsonUtil.Get<IDictionary>(ranks, i));
					if (info != null)
						Ranks.Add(info);
				}
			}

			RankInfo me = ToRankInfo(JsonUtil.Get<IDictionary>(ret, "me"));
			if (me != null)
			{
				// A better score made here and not uploaded yet is kept.
				if (MyRank != null && MyRank.score > me.score)
					me.score = MyRank.score;
				MyRank = me;
			}

			IList rewards = JsonUtil.Get<IList>(ret, "rewards");
			if (rewards != null && rewards.Count > 0)
			{
				IDictionary r = JsonUtil.Get<IDictionary>(rewards, 0);
				if (r != null)
				{
					RewardInfo reward = new RewardInfo();
					reward.id = JsonUtil.GetInt64(r, "id", 0);
					reward.rank = JsonUtil.GetInt(r, "rank", 0);
					IDictionary gifts = JsonUtil.Get<IDictionary>(r, "gifts");
					if (gifts != null && gifts.Count > 0)
					{
						reward.reward = new GiftInfo();
						foreach (object key in gifts.Keys)
						{
							reward.reward.Add(key.ToString(), JsonUtil.GetInt(gifts, key.ToString(), 0));
						}
					}
					Session.Instance.standbyPopup.WtReward = reward;
				}
			}
		});
	}

	static RankInfo ToRankInfo(IDictionary d)
	{
		if (d == null)
			return null;
		RankInfo info = new RankInfo();
		info.uid = JsonUtil.GetInt64(d, "uid", 0);
		info.fbid = JsonUtil.GetString(d, "fbid");
		info.uname = JsonUtil.GetString(d, "uname");
		info.rank = JsonUtil.GetInt(d, "rank", 0);
		info.score = JsonUtil.GetInt(d, "score", 0);
		info.level = JsonUtil.GetInt(d, "level", 0);
		return info;
	}

	/// <summary>
	/// Adds the reward's gifts (lives beyond MaxLife go to the inbox) and tells the server it is
	/// collected.
	/// </summary>
	public static void CollectReward(RewardInfo info)
	{
		if (info == null)
			return;
		if (Session.Instance.standbyPopup.WtReward == info)
			Session.Instance.standbyPopup.WtReward = null;
		if (info.reward != null)
			ReqManager.Instance.CollectGift(info.reward, null);
		ReqManager.Instance.CollectWeeklyTourReward(info.id);
	}
}
