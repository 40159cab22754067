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

		// The lobby keeps the resource bar up while popups come and go.
		ResourceUI bar = PopupManager.Instance.ResourceUI;
		if (bar != null)
		{
			bar.AlwaysShow = true;
			PopupManager.Instance.SetResourceUI(true);
		}

		LoadingUI.Instance.Hide(ShowStandbyPopups);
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

		if (standby.WtReward != null)
		{
			WtRewardPopup.Load(standby.WtReward);
			standby.WtReward = null;
		}

		for (int i = 0; i < standby.Gift.Count; ++i)
			GiftPopup.Load(standby.Gift[i]);
		standby.Gift.Clear();

		if (standby.NoLife)
		{
			standby.NoLife = false;
			LifePopup.Load();
		}
	}
}
