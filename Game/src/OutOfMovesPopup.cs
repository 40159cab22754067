/*
 * Offers extra moves when a level runs out: five moves bought with coins and, when ads are allowed
 * or a VIP has added no moves yet, two moves from a rewarded video or for free. Init stores the
 * counters and defers setup to OnStarted, which picks the "ad" or "noAd" panel, wires the buttons
 * and shows a copy of the current goal. Each grant raises one Game_BoughtMoves event with the move
 * count and the world position of the matching icon, closes the popup if it is still alive, and
 * leaves 2 or 5 in BoughtCount.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

public class OutOfMovesPopup : BasePopup
{
	static int AdCount = 0;
	ButtonHelper _btnBuy;
	ButtonHelper _btnAd;
	public int BoughtCount = 0;
	/// <summary>
	/// Moves already added this level, as passed to Init. A value of 0 is what makes a VIP's
	/// two-move button free.
	/// </summary>
	int _addedCount = 0;
	/// <summary>
	/// Number of earlier play-ons. Each one raises the coin price by IAPConfig.PlayOnFactor.
	/// </summary>
	int _playOnCount = 0;
	GoalIcon _firstGoalIcon;
	protected override void OnDestroy()
	{
		base.OnDestroy();
		_btnBuy = null;
		_btnAd = null;
	}
	protected override void Started()
	{
		base.Started();
		BoughtCount = 0;
		_firstGoalIcon = transform.FindComponent<GoalIcon>("missionbg/goalIcon");
		_firstGoalIcon.gameObject.SetActive(false);
	}
	public override void OnReuse()
	{
		base.OnReuse();
		BoughtCount = 0;
		_playOnCount = 0;
	}
	void AddMoves2()
	{
		BoughtCount = 2;
		Game_BoughtMoves data = new Game_BoughtMoves();
		if( IsDead == false ) {
			var dest = _btnAd.transform.Find("icon2");
			data.position = dest.parent.TransformPoint(dest.localPosition);
		}
		data.moves = 2;
		EventManager.TriggerEvent(EventName.Game_BoughtMoves, data);
		if (IsDead == false) {
			Close(true);
		}
	}
	void OnClickedAd(ButtonHelper btn, Vector2 p)
	{
		// A VIP with no moves added yet skips the video and gets the two moves at once.
		if (UserInfo.Instance.IsVIP && _addedCount == 0) {
			AddMoves2();
			return;
		}
		SoundManager.Instance.FadeOutMusic();
		AnalyticsHelper.Send("showAds", "reward", "Moves2");
		AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
		AdCount += 1;
	}
	void OnAdClosed(AdManager.ResultType result)
	{
		SoundManager.Instance.FadeMusic();
		if (IsDead) return;
		// A shown or finished video leaves the ad button disabled. A cancel re-enables both
		// buttons so the player can choose again. Any other result leaves the buttons as they are.
		if (result == AdManager.ResultType.Show || result == AdManager.ResultType.Finished) {
			_btnAd.interactable = false;
		}
		else if (result == AdManager.ResultType.Cancel) {
			_btnAd.interactable = true;
			_btnBuy.interactable = true;
			_btnAd.SetAutoDisable();
		}
	}
	void OnAdRewarded()
	{
		// Both buttons lock right away, so no second grant or purchase can start during the
		// half-second wait. The waiting overlay covers that wait before AddMoves2 runs.
		LoadingUI.SkipAdOnce = true;
		if (IsDead == false) {
			_btnAd.interactable = false;
			_btnBuy.interactable = false;
		}
		WaitingUI.Instance.Show();
		DOVirtual.DelayedCall(0.5f, () => {
			WaitingUI.Instance.Hide();
			LOGReporter.UseItem(Session.Instance.level, "moves2");
			LOGReporter.WatchedAds(1);
            AnalyticsHelper.SendBuyItem(Common.Where, "moves2");
			AddMoves2();
		}).SetTarget(transform);
	}

	public void Init(Config.Goal org, Config.Goal current, bool hardLevel, int playOnCount, int addedCount, bool showAds)
	{
		_addedCount = addedCount;
		_playOnCount = playOnCount;
		OnStarted(() => {
			bool ready = showAds && AdManager.IsReadyVideo();
			if (showAds && AdManager.IsReadyVideo() == false && Util.CanUseInternet()) {
				AnalyticsHelper.Send("Shortage ads2", "Where", "OutOfMoves");
			}

			// The ad panel appears when ads are allowed or for the free VIP offer. Otherwise only
			// the noAd buy button is wired and _btnAd is not assigned here, which is why
			// OnClickedBuy null-checks it.
			if (showAds || (UserInfo.Instance.IsVIP && addedCount == 0)) {
				transform.Find("noAd").gameObject.SetActive(false);
				transform.Find("ad").gameObject.SetActive(true);
				_btnBuy = transform.FindComponent<ButtonHelper>("ad/btnBuy");
				_btnBuy.SetAutoDisable();
				_btnBuy.OnClicked = OnClickedBuy;

				_btnAd = transform.FindComponent<ButtonHelper>("ad/btnAd");
				_btnAd.SetAutoDisable();
				_btnAd.OnClicked = OnClickedAd;

				if (UserInfo.Instance.IsVIP && addedCount == 0) {
					_btnAd.transform.Find("bg/iconad").gameObject.SetActive(false);
					_btnAd.transform.Find("bg/txt").gameObject.SetActive(true);
					_btnAd.transform.Find("bg/tag").gameObject.SetActive(true);
				} else {
					_btnAd.transform.Find("bg/iconad").gameObject.SetActive(true);
					_btnAd.transform.Find("bg/txt").gameObject.SetActive(false);
					_btnAd.transform.Find("bg/tag").gameObject.SetActive(false);
				}
				_btnAd.interactable = ready || (UserInfo.Instance.IsVIP && addedCount == 0);
				_btnBuy.interactable = true;
			} else {
				transform.Find("ad").gameObject.SetActive(false);
				transform.Find("noAd").gameObject.SetActive(true);
				_btnBuy = transform.FindComponent<ButtonHelper>("noAd/btnBuy");
				_btnBuy.SetAutoDisable();
				_btnBuy.OnClicked = OnClickedBuy;
				_btnBuy.interactable = true;
			}

			// Uses the same formula as OnClickedBuy so the label matches the charge. With a base
			// price of 100, a factor of 50 and _playOnCount 2, it shows 200.
			TransformUtil.FindComponent<Text>(_btnBuy.transform, "bg/txtPrice").text = 
				(IAPConfig.Instance.GetPrice("playon") + IAPConfig.PlayOnFactor * _playOnCount).ToString();
			TransformUtil.FindComponent<UIAlignHelper>(_btnBuy.transform, "bg").Refresh();

			var missionRoot = transform.Find("missionbg");
			for (int i = missionRoot.childCount - 1; i >= 0; i--) {
				if (_firstGoalIcon != missionRoot.GetChild(i).GetComponent<GoalIcon>()) {
					TransformUtil.Destroy(missionRoot.GetChild(i));
				}
			}
			var missionIcon = GameObject.Instantiate<GoalIcon>(_firstGoalIcon, missionRoot);
			missionIcon.gameObject.SetActive(true);
			GoalIcon.SetIcons(org, current, missionIcon, 40);

			transform.Find("normal").gameObject.SetActive(hardLevel ? false : true);
			transform.Find("hard").gameObject.SetActive(hardLevel ? true : false);
			CloseButton close = null;
			if (hardLevel) {
				close = transform.FindComponent<CloseButton>("hard/btnClose");
			} else {
				close = transform.FindComponent<CloseButton>("normal/btnClose");
			}
			close.OnClicked = OnClickedClose;
			close.SetAutoDisable();
		});
	}

	void OnClickedBuy(ButtonHelper btn, Vector2 p)
	{
		int price = IAPConfig.Instance.GetPrice("playon") + IAPConfig.PlayOnFactor * _playOnCount;
		// Without enough coins, the coin shop opens instead and nothing is bought. The buy button
		// is re-armed when the shop closes.
		if (price > UserInfo.Instance.Coin) {
			CoinShopPopup shop = CoinShopPopup.Load(Common.Where + "/outOfMoves");
			shop.OnClosed = () => {
				_btnBuy.SetAutoDisable();
			};
			return;
		}

		if (_btnAd != null) {
			_btnAd.interactable = false;
		}
		_btnBuy.interactable = false;

		ReqManager.Instance.BuyItem("playon", (response) => {
			BoughtCount = 5;
			LOGReporter.UseItem(Session.Instance.level, "playon");
            AnalyticsHelper.SendBuyItem(Common.Where, "moves5");
			Game_BoughtMoves data = new Game_BoughtMoves();
			if (IsDead == false) {
				var dest = _btnBuy.transform.Find("icon5");
				data.position = dest.parent.TransformPoint(dest.localPosition);
			}
			data.moves = 5;
			EventManager.TriggerEvent(EventName.Game_BoughtMoves, data);
			if (IsDead == false) {
				Close(true);
			}
		}, price);
	}
}
