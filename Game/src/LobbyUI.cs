using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Root of the lobby scene: brings up the resource bar, shows the popups Session keeps waiting,
/// and opens each of the lobby's popups from its button.
/// </summary>
public class LobbyUI : MonoBehaviourEx
{
	private static Transform _inbox;
	/// <summary>
	/// The inbox button, where lives sent to the inbox fly; null outside the lobby.
	/// </summary>
	public static Transform Inbox { get { return _inbox; } }

	protected override void Started()
	{
		base.Started();

		_inbox = transform.Find("btnInbox");
		// From the third episode on, the background is the newest one kept in the image cache at or
		// below the player's episode (Common.Init keeps that one); bg_lobby before.
		for (int i = ClientInfo.ToEpisode(UserInfo.Instance.Level); i >= 3; --i)
		{
			string url = ClientInfo.ExternalEpisodeBGPath(i);
			if (ExternalImage.IsExists(url))
			{
				transform.Find("bg").GetComponent<ExternalImage>().URL = url;
				break;
			}
		}

		Bind("btnPlay", delegate
		{
			Session.ResetLevelMode();
			StartGamePopup.Load(UserInfo.Instance.Level, false);
		});
		Bind("btnSettings", delegate { SettingsPopup.Load(); });
		Bind("btnCoinShop", delegate { CoinShopPopup.Load("lobby"); });
		Bind("btnLife", delegate { LifePopup.Load(); });
		Bind("btnInbox", InboxPopup.Load);
		Bind("btnOffer", delegate { LimitedTimeOffer.Load(); });
		// The offer button is there only while an offer is running.
		transform.Find("btnOffer").gameObject.SetActive(Session.Instance.limitedTimeOffer);
		EventManager.AddListener(EventName.RemovedLimitedTimeOffer, OnRemovedOffer, this);
		Bind("btnWeeklyTour", delegate { WtLeaderboardPopup.Load(WeeklyTourManager.Ranks); });
		// This week's tournament run: the weekly-tour levels (GameManager picks one at random).
		Bind("btnWtPlay", delegate
		{
			Session.ResetLevelMode();
			Session.Instance.levelMode = Session.LevelMode.WeeklyTour;
			StartGamePopup.Load(1, false);
		});
		Bind("btnInvite", delegate { PopupManager.Instance.LoadPopup<InvitePopup>("invite"); });
		Bind("btnAlbum", delegate { PopupManager.Instance.LoadPopup<AlbumPopup>("album").Init(Mathf.Min(ClientInfo.ToEpisode(UserInfo.Instance.Level), ClientInfo.MaxEpisode)); });
		// The event's quest is there only while the event (from the server's login answer) runs.
		Bind("btnChristmas", delegate { PopupManager.Instance.LoadPopup<ChristmasQuestPopup>("christmas"); });
		transform.Find("btnChristmas").gameObject.SetActive(ReqManager.EventEndTime > Util.NowUnixTimeStamp());
		Bind("btnVIP", OpenVIP);
		// The daily wheel comes back 12 h after it was last opened (Session.dailyBonus, key ldb2).
		Session.Instance.dailyBonusTime = SaveHelper.Instance.GetLong(SaveKeys.LastDailyBonus2, 0);
		Session.Instance.dailyBonus = true;
		Bind("btnWheel", OpenDailyWheel);
		transform.Find("btnWheel").gameObject.SetActive(Session.Instance.dailyBonus);

		// The lobby keeps the resource bar up while popups come and go.
		ResourceUI bar = PopupManager.Instance.ResourceUI;
		if (bar != null)
		{
			bar.AlwaysShow = true;
			PopupManager.Instance.SetResourceUI(true);
		}

		// The loading cover's interstitial is readied here; a banner target sees the banner once it loaded.
		AdManager.ReadyInterstitial();
		if (Session.IsBannerTarget())
		{
			AdManager.ReadyBanner(delegate (AdManager.BannerReadyResult result)
			{
				if (result == AdManager.BannerReadyResult.LoadSuccess || result == AdManager.BannerReadyResult.AlreadyLoaded)
					Common.ShowBanner();
			});
		}
		else
		{
			Common.HideBanner();
		}

		// Store purchases wait until a scene takes them (GameUI does the same in the game).
		IAPHelper.Instance.EnabledHandler = true;

		LoadingUI.Instance.Hide(ShowStandbyPopups);
	}

	/// <summary>
	/// Members see their benefits; others the VIP offer, at 70% off while that is the running offer.
	/// </summary>
	void OpenVIP()
	{
		if (UserInfo.Instance.IsVIP)
			PopupManager.Instance.LoadPopup<VIPBenefitsPopup>("vipBenefits");
		else if (Session.Instance.limitedTimeOffer && SaveHelper.Instance.GetString("ltoffer") == IAPItemID.VIPOff70)
			PopupManager.Instance.LoadPopup<VIPOfferOff70Popup>("vipOfferOff70");
		else
			PopupManager.Instance.LoadPopup<VIPOfferPopup>("vipOffer");
	}

	void OpenDailyWheel()
	{
		SaveHelper.Instance.Put(SaveKeys.LastDailyBonus2, Util.NowUnixTimeStamp(), true);
		Session.Instance.dailyBonus = false;
		transform.Find("btnWheel").gameObject.SetActive(false);
		PopupManager.Instance.LoadPopup<DailyWheelPopup>("dailyWheel");
	}

	protected override void OnDestroy()
	{
		_inbox = null;
		if (PopupManager.Instance != null && PopupManager.Instance.ResourceUI != null)
		{
			PopupManager.Instance.ResourceUI.AlwaysShow = false;
			PopupManager.Instance.SetResourceUI(false);
		}
		base.OnDestroy();
	}

	void OnRemovedOffer(object p)
	{
		transform.Find("btnOffer").gameObject.SetActive(false);
	}

	void Bind(string path, UnityAction action)
	{
		transform.Find(path).GetComponent<Button>().onClick.AddListener(action);
	}

	/// <summary>
	/// Popups queued while the lobby was away (e.g. during a game), each shown once.
	/// </summary>
	void ShowStandbyPopups()
	{
		StandbyPopup standby = Session.Instance.standbyPopup;

		// An app below the server's lowest accepted version shows only the update popup.
		if (Session.Instance.forceUpdate)
		{
			PopupManager.Instance.LoadPopup<AppVerUpPopup>("appVerUp");
			return;
		}

		// The server keeps a newer copy of the game: the player chooses which one to keep.
		if (standby.VConflict)
			PopupManager.Instance.LoadPopup<VConflictPopup>("vConflict");

		// The level just cleared opened a new episode.
		if (standby.UnlockEpisode)
		{
			standby.UnlockEpisode = false;
			PopupManager.Instance.LoadPopup<UnlockEpisodePopup>("unlockEpisode").Init(ClientInfo.ToEpisode(UserInfo.Instance.Level));
		}

		if (standby.WtReward != null)
		{
			WtRewardPopup.Load(standby.WtReward);
			standby.WtReward = null;
		}

		for (int i = 0; i < standby.Gift.Count; ++i)
			GiftPopup.Load(standby.Gift[i]);
		standby.Gift.Clear();

		// A VIP member's gift comes once a day (VIPBenefitsPopup counts down to the next one);
		// it and the level bonus wait while the player still has to choose a saved game.
		if (!standby.VConflict && UserInfo.Instance.IsVIP && Util.NowUnixTimeStamp() >= UserInfo.Instance.LastVIPGiftTime + 60 * 60 * 24)
		{
			UserInfo.Instance.LastVIPGiftTime = Util.NowUnixTimeStamp();
			PopupManager.Instance.LoadPopup<VIPGiftPopup>("vipGift");
		}

		// The level bonus box, once the player has passed its level.
		GiftInfo levelBonus = UserInfo.Instance.GetCurrentLevelBonus();
		if (!standby.VConflict && levelBonus != null)
		{
			UserInfo.Instance.UpdateLevelBonusIdx();
			TreasureBoxPopup.Load(levelBonus);
		}

		if (standby.NoLife)
		{
			standby.NoLife = false;
			LifePopup.Load();
		}

		// After a cleared level, with nothing else to show, the lobby asks for a rating: never once
		// the player chose to rate (brp), at most three times and a week apart.
		SaveHelper save = SaveHelper.Instance;
		if (Session.Instance.clearedLevel && PopupManager.Instance.GetPopupCount() == 0 && !save.GetBool(SaveKeys.BlockedRatePopup)
			&& save.GetInt(SaveKeys.ShowedRateCount, 0) < 3 && Util.NowUnixTimeStamp() - save.GetLong(SaveKeys.ShowedRateTime, 0) >= 7 * 24 * 3600)
		{
			save.Put(SaveKeys.ShowedRateCount, save.GetInt(SaveKeys.ShowedRateCount, 0) + 1, false);
			save.Put(SaveKeys.ShowedRateTime, Util.NowUnixTimeStamp(), true);
			PopupManager.Instance.LoadPopup<RatePopup>("rate");
		}
	}
}
