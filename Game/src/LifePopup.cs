/*
 * Shows the player's lives and lets them get more by buying five lives with coins, by watching a
 * reward video for three, or by sending and asking lives through SendMessagePopup. Update calls
 * Refresh every half second to redraw the life count and the countdown text. A saved counter under
 * "adrtclt" limits the tutorial hand on the ad button to the first three openings that have a
 * video ready. Bought is set when lives were gained by purchase or ad, just before the popup
 * closes.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using System.Collections;

public class LifePopup : BasePopup {
	private const float UpdateInterval = 0.5f;
	
	/// <summary>
	/// Seconds built up since the last Refresh; Update resets it to zero once it passes
	/// UpdateInterval.
	/// </summary>
	private float _updateCount;
	private ButtonHelper _btnBuy;
	private ButtonHelper _btnAd;
	/// <summary>
	/// Set when the coin shop opened from the buy button closes; Update then closes this popup as
	/// soon as infinite lives become active.
	/// </summary>
	private bool _checkAutoClose;

	public bool Bought;

	public LifePopup() {
	}
	
	public static GiftInfo AdReward {
		get {
			// The reward text takes "3" in place of the "$$" marker, matching the 3 lives in
			// gifts.
			GiftInfo info = new GiftInfo {
				title = MultiLang.Get("reward"),
				desc = MultiLang.Get("got_3lives").Replace("$$", "3"),
				gifts = { { "life", new CryptInt(3) } }
			};
			return info;
		}
	}
	
	protected override void OnDestroy() {
		base.OnDestroy();

		_btnBuy = null;
		_btnAd = null;
	}

	protected override void Started() {
		Bought = false;

		_btnBuy = transform.FindComponent<ButtonHelper>("btnBuy");
		// The margin and scale change is made before base.Started() is called. It uses the same
		// condition as the tutorial hand below: buy button present, video ready and fewer than 3
		// tutorials shown. Only screens with an aspect above 0.6 are scaled down to 0.9.
		if(_btnBuy != null && AdManager.IsReadyVideo() && SaveHelper.Instance.GetInt("adrtclt", 0) < 3) {
			ExtraMarginY -= 30f;

			if(Camera.main.aspect > 0.6f)
				transform.localScale = new Vector3(0.9f, 0.9f, 1f);
		}

		base.Started();

		transform.Find("itembg1").DORotate(new Vector3(0, 0, 360), 36f, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
		
		Refresh();

		if(_btnBuy != null) {
			_btnBuy.OnClicked = OnClickedBuy;
			_btnBuy.transform.FindComponent<Text>("txtPrice").text = IAPConfig.Instance.GetPrice("life5").ToString();
			_btnBuy.AutoDisable = 1;
			_btnBuy.GetComponent<UIAlignHelper>().Refresh();

			if(AdManager.IsReadyVideo()) {
				_btnAd = transform.FindComponent<ButtonHelper>("btnAd");
				if(_btnAd != null) {
					_btnAd.gameObject.SetActive(true);
					_btnAd.OnClicked = OnClickedAd;
					
					// The counter goes up on each opening that shows the hand, so the hand appears
					// at most three times across sessions.
					if(SaveHelper.Instance.GetInt("adrtclt", 0) < 3) {
						SaveHelper.Instance.Put("adrtclt", SaveHelper.Instance.GetInt("adrtclt", 0) + 1);

						Transform tutorialMsg = transform.Find("tutorialMessage");
						if(tutorialMsg != null)
							tutorialMsg.gameObject.SetActive(true);
						
						AniHelper hand = Common.Instance.InstantiateResource<AniHelper>("prefabs/ui/tutorial_hand", tutorialMsg);
						hand.OnStarted(() => {
							hand.transform.Find("effect").gameObject.SetActive(true);
							hand.Play("hand_tap");
							hand.transform.localPosition = new Vector3(-200f, -120f, 0);
						});
						hand.transform.localPosition = new Vector3(-200f, -120f, 0);
						// The negative x scale mirrors the hand horizontally; its position is set
						// again in OnStarted once the tap animation starts.
						hand.transform.localScale = new Vector3(-100f, 100f, 1f);
					}
				}
			}
		}

		transform.FindComponent<ButtonHelper>("btnSend").OnClicked = OnClickedSend;
		transform.FindComponent<ButtonHelper>("btnAsk").OnClicked = OnClickedAsk;
	}

	private void OnClickedAd(ButtonHelper btn, Vector2 p) {
		transform.Find("tutorialMessage").gameObject.SetActive(false);

		SoundManager.Instance.FadeOutMusic(false, 0f);
		AnalyticsHelper.Send("showAds", "reward", "Life3");
		AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
	}

	private void OnAdClosed(AdManager.ResultType result) {
		SoundManager.Instance.FadeMusic(1f, 0.4f);

		if(IsDead)
			return;

		// 취소하고 다시 보는 경우
		if(result != AdManager.ResultType.Cancel && result != AdManager.ResultType.Failed) {
			_btnAd.gameObject.SetActive(false);
		}
	}

	private void OnAdRewarded() {
		// Raises LoadingUI.SkipAdOnce before the reward is shown.
		LoadingUI.SkipAdOnce = true;

		if(!IsDead)
			_btnAd.gameObject.SetActive(false);

		WaitingUI.Instance.Show();

		// Same 0.5 s wait and GiftPopup as the inbox ad reward; Bought is set only when that popup
		// is closed, just before this one closes.
		DOVirtual.DelayedCall(0.5f, () => {
			WaitingUI.Instance.Hide();

			AnalyticsHelper.SendBuyItem(Common.Where, "life3");
			LOGReporter.UseItem(UserInfo.Instance.Level, "life3");
			LOGReporter.WatchedAds(0);

			if(!Common.Instance.ChangingScene) {
				var inst = GiftPopup.Load(AdReward);
				inst.OnClosed = () => {
					Bought = true;
					if(!IsDead)
						Close(true);
				};
			}
		});
	}

	private void OnClickedSend(ButtonHelper btn, Vector2 p) {
		if(transform.Find("tutorialMessage") != null) {
			transform.Find("tutorialMessage").gameObject.SetActive(false);
		}
		SendMessagePopup.Load(Message.Type.SendLife, true);
	}

	private void OnClickedAsk(ButtonHelper btn, Vector2 p) {
		if(transform.Find("tutorialMessage") != null) {
			transform.Find("tutorialMessage").gameObject.SetActive(false);
		}
		SendMessagePopup.Load(Message.Type.AskLife, true);
	}
	
	public static LifePopup Load() {
		// Any open LifePopup is closed first, so only one is shown. The "life" prefab is used
		// while lives or infinite lives remain, and the "lifeshop" prefab when both are zero.
		PopupManager.Instance.ClosePopup(typeof(LifePopup));
		if(UserInfo.Instance.Life > 0 || UserInfo.Instance.InfinityLife > 0) {
			return PopupManager.Instance.LoadPopup<LifePopup>("life");
		} else {
			return PopupManager.Instance.LoadPopup<LifePopup>("lifeshop");
		}
	}

	private void OnClickedBuy(ButtonHelper btn, Vector2 p) {
		if(transform.Find("tutorialMessage") != null) {
			transform.Find("tutorialMessage").gameObject.SetActive(false);
		}

		if(UserInfo.Instance.Life >= UserInfo.MaxLife) {
			Close(true);
			return;
		}

		int price = IAPConfig.Instance.GetPrice("life5");
		// Without enough coins the coin shop opens instead. When it closes, the buy button is
		// re-enabled and _checkAutoClose is set, so Update closes this popup if infinite lives
		// appear.
		if(price > UserInfo.Instance.Coin) {
			var coinShop = CoinShopPopup.Load(Common.Where + "/life");
			coinShop.OnClosed = () => {
				_checkAutoClose = true;
				_btnBuy.SetAutoDisable(1, true);
			};
			return;
		}

		// The resource display is paused here, so the five thrown lives are shown before the
		// counter updates; ChangedUserInfo is raised 1 s later.
		_btnBuy.Animation = false;

		if(PopupManager.Instance.ResourceUI != null) {
			PopupManager.Instance.ResourceUI.PauseUpdate();
		}

		ReqManager.Instance.BuyItem("life5", (System.Collections.IDictionary response) => {
			LOGReporter.UseItem(UserInfo.Instance.Level, "life5");
			AnalyticsHelper.SendBuyItem(Common.Where, "life5");

			Vector3 localpos = btn.transform.parent.TransformPoint(btn.transform.localPosition);
			for(int i = 0; i < 5; i++) {
				PopupManager.Instance.ThrowLife(localpos, 1f, null, 0.1f * i);
			}

			DOVirtual.DelayedCall(1f, () => {
				EventManager.TriggerEvent(EventName.ChangedUserInfo);
			});
			Bought = true;
			Close(true);
		});
	}

	private void Refresh() {
		var txtDesc = transform.FindComponent<Text>("txtDesc");

		if(UserInfo.Instance.InfinityLife <= 0) {
			// The count shows VirtualLife, not Life, while infinite lives are off.
			transform.FindComponent<ImageText>("current").Text = UserInfo.Instance.VirtualLife.ToString();
		}
		if(UserInfo.Instance.InfinityLife > 0) {
			long t = UserInfo.Instance.InfinityLife;
			// Splits the remaining seconds into hh:mm:ss. Example: 3725 s gives 01:02:05.
			long hour = t / 3600;
			t %= 3600;
			long min = t / 60;
			t %= 60;
			txtDesc.text = MultiLang.Get("have_unlimited_lives") + System.Environment.NewLine + hour.ToString("D2") + ":" + min.ToString("D2") + ":" + t.ToString("D2");
		} else if(UserInfo.Instance.Life >= UserInfo.MaxLife) {
			txtDesc.text = MultiLang.Get("full_life");
		} else {
			// The next-life countdown is shown as mm:ss. Example: 125 s gives 02:05.
			long t = UserInfo.Instance.GetRemainingLifeChargeTime();
			long hour = t / 3600;
			t %= 3600;
			long min = t / 60;
			t %= 60;
			txtDesc.text = MultiLang.Get("next_life_in") + System.Environment.NewLine + min.ToString("D2") + ":" + t.ToString("D2");
		}

		// The activeSelf checks switch between the counter and the unlimited icon only when the
		// state changes, not on every refresh.
		if(UserInfo.Instance.InfinityLife > 0 && !transform.Find("item/unlimited").gameObject.activeSelf) {
			transform.FindComponent<ImageText>("current").gameObject.SetActive(false);
			transform.Find("item/unlimited").gameObject.SetActive(true);
		} else if(UserInfo.Instance.InfinityLife == 0 && transform.Find("item/unlimited").gameObject.activeSelf) {
			transform.FindComponent<ImageText>("current").gameObject.SetActive(true);
			transform.Find("item/unlimited").gameObject.SetActive(false);
		}
	}

	private void Update() {
		// The counter is reset to zero, not reduced by the interval, so refreshes come about every
		// 0.5 s plus one frame.
		if(_updateCount < UpdateInterval) {
			_updateCount += Time.deltaTime;
		} else {
			_updateCount = 0f;
			Refresh();
		}

		if(_checkAutoClose) {
			if(UserInfo.Instance.InfinityLife > 0) {
				_btnBuy.interactable = false;
				_checkAutoClose = false;
				Close(true);
			}
		}
	}
}
