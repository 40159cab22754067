/*
 * Offers extra moves when a score run ends, showing the current score and the best score from
 * WeeklyTourManager.MyRank. It works like OutOfMovesPopup: Init stores the counters, fixes the
 * extra coin cost and defers setup to OnStarted, which picks the ad or noAd panel. A video or the
 * free VIP grant gives two moves and a coin purchase gives five, each reported through one
 * Game_BoughtMoves event before the popup closes. On time-attack levels the move icons are
 * replaced by clock sprites.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

public class OutOfMovesWtPopup : BasePopup
{
	ButtonHelper _btnBuy;
	ButtonHelper _btnAd;
	public int BoughtCount = 0;
	int _addedCount = 0;
	int _playOnCount = 0;
	/// <summary>
	/// Coins added to the base play-on price. It is set once in Init and used for both the price
	/// label and the charge.
	/// </summary>
	int _extraCoin = 0;
	protected override void OnDestroy()
	{
		base.OnDestroy();
		_btnBuy = null;
		_btnAd = null;
	}
	protected override void Started()
	{
		base.Started();
	}
	public override void OnReuse()
	{
		base.OnReuse();
		BoughtCount = 0;
		_playOnCount = 0;
	}

	void OnClickedAd(ButtonHelper btn, Vector2 p)
	{
		if (UserInfo.Instance.IsVIP && _addedCount == 0) {
			AddMoves2();
			return;
		}
		AnalyticsHelper.Send("showAds", "reward", "Moves2");
		SoundManager.Instance.FadeOutMusic();
		AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
	}
	void OnAdClosed(AdManager.ResultType result)
	{
		SoundManager.Instance.FadeMusic();
		// Music is restored before this check, so it comes back even when the popup is already
		// gone.
		if(IsDead)return;
		if (result == AdManager.ResultType.Show || result == AdManager.ResultType.Finished) {
			_btnAd.interactable = false;
		}
		else if (result == AdManager.ResultType.Cancel) {
			_btnAd.interactable = true;
			_btnBuy.interactable = true;
			_btnAd.SetAutoDisable();
		}
	}
	void AddMoves2()
	{
		BoughtCount = 2;
		Game_BoughtMoves data = new Game_BoughtMoves();
		// The icon2 position is read only while the popup is alive. The event is still raised if
		// the popup is gone.
		if (IsDead == false) {
			var dest = _btnAd.transform.Find("icon2");
			data.position = dest.parent.TransformPoint(dest.localPosition);
		}
		data.moves = 2;
		EventManager.TriggerEvent(EventName.Game_BoughtMoves, data);
		if (IsDead == false) {
			Close(true);
		}
	}

	void OnAdRewarded()
	{
		// Both buttons lock at once, and the two moves arrive after a half-second wait under the
		// waiting overlay.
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

	public void Init(int score, int playCount, int addedCount)
	{
		_addedCount = addedCount;
		_playOnCount = playCount;
		// The cost grows with the square of the count except at 1. With a factor F, counts 0, 1, 2
		// and 3 add 0, 2F, 4F and 9F coins.
		if (_playOnCount == 1) {
			_extraCoin = IAPConfig.PlayOnFactor * 2;
		}
		else {
			_extraCoin = IAPConfig.PlayOnFactor * (_playOnCount * _playOnCount);
		}
		OnStarted(() => {
			// A VIP is offered the video on the second grant (addedCount 1), and other players
			// only on the first (addedCount 0). A VIP at 0 gets the free button instead, which the
			// next condition admits.
			bool showAds = (UserInfo.Instance.IsVIP && addedCount == 1);
			if (showAds == false) showAds = (UserInfo.Instance.IsVIP == false && addedCount == 0);
			if (showAds || (UserInfo.Instance.IsVIP && addedCount == 0)) {
				// From here on, showAds also requires a loaded video. The same value decides the
				// ad button's state and its clock icon below.
				showAds = showAds && AdManager.IsReadyVideo();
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

				// The ad button is usable for the free VIP offer or when a video is ready.
				_btnAd.interactable = (UserInfo.Instance.IsVIP && addedCount == 0) || showAds;
				_btnBuy.interactable = true;
			}
			else {
				transform.Find("ad").gameObject.SetActive(false);
				transform.Find("noAd").gameObject.SetActive(true);
				_btnBuy = transform.FindComponent<ButtonHelper>("noAd/btnBuy");
				_btnBuy.SetAutoDisable();
				_btnBuy.OnClicked = OnClickedBuy;
				_btnBuy.interactable = true;
			}

			// On time-attack levels the buy icon becomes a clock. The ad icon changes only when
			// the ad panel was chosen and _btnAd is set.
			if (Session.IsTimeAttackLevel())
			{
				var img = TransformUtil.FindComponent<Image>(_btnBuy.transform, "icon5");
				img.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/dt_clockicon01");
				img.SetNativeSize();
                var rtr = img.GetComponent<RectTransform>();
                if (showAds || (UserInfo.Instance.IsVIP && addedCount == 0)) {
					if (_btnAd != null) {
						var img2 = TransformUtil.FindComponent<Image>(_btnAd.transform, "icon2");
						img2.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/dt_clockicon02");
						img2.SetNativeSize();
                        rtr = img2.GetComponent<RectTransform>();
                    }
				}
			}
			else{
				// Other levels use the five-move and two-move sprites, and the ad icon is set
				// whenever _btnAd has been assigned.
				var img = TransformUtil.FindComponent<Image>(_btnBuy.transform, "icon5");
				img.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/img_five_move");
				img.SetNativeSize();
                var rtr = img.GetComponent<RectTransform>();
                if (_btnAd != null) {
					var img2 = TransformUtil.FindComponent<Image>(_btnAd.transform, "icon2");
					img2.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/img_two_move");
					img2.SetNativeSize();
					rtr = img2.GetComponent<RectTransform>();
				}

			}
			var txt = transform.FindComponent<ImageText>("normal/score/score");
			// The "n0" format adds group separators and no decimals, such as 12,345 under a
			// culture that uses commas.
			txt.Text = score.ToString("n0");
			transform.FindComponent<UIAlignHelper>("normal/score").Refresh();

			transform.FindComponent<MultiLangHelper>("normal/bestscore/txt").SetText
				(MultiLang.Get("bestscore") + " : " + WeeklyTourManager.MyRank.score.ToString("n0"));

			// The label uses the same base plus _extraCoin as OnClickedBuy, so it matches the
			// amount charged.
			TransformUtil.FindComponent<Text>(_btnBuy.transform, "bg/txtPrice").text = (IAPConfig.Instance.GetPrice("playon") + _extraCoin).ToString();
			TransformUtil.FindComponent<UIAlignHelper>(_btnBuy.transform, "bg").Refresh();

			CloseButton close = null;
			close = transform.FindComponent<CloseButton>("normal/btnClose");
			close.OnClicked = OnClickedClose;
			close.SetAutoDisable();
		});
	}

	void OnClickedBuy(ButtonHelper btn, Vector2 p)
	{
		int price = IAPConfig.Instance.GetPrice("playon") + _extraCoin;
		// Without enough coins, the coin shop opens and nothing is bought. The buy button is
		// re-armed when the shop closes.
		if (price > UserInfo.Instance.Coin) {
			CoinShopPopup shop = CoinShopPopup.Load(Common.Where + "/outOfMovesWT");
			shop.OnClosed = () => {
				_btnBuy.SetAutoDisable();
			};
			return;
		}

		if (_btnAd != null) {
			_btnAd.interactable = false;
		}
		_btnBuy.interactable = false;

		// The callback grants five moves at the buy button's icon5 position and then closes the
		// popup.
		ReqManager.Instance.BuyItem("playon", (response) => {
			LOGReporter.UseItem(Session.Instance.level, "playon");
            AnalyticsHelper.SendBuyItem(Common.Where, "moves5");
            BoughtCount = 5;
			var dest = _btnBuy.transform.Find("icon5");
			var data = new Game_BoughtMoves(dest.parent.TransformPoint(dest.localPosition), 5);
			EventManager.TriggerEvent(EventName.Game_BoughtMoves, data);
			Close(true);
		}, price);
	}
}
