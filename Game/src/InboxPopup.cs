/*
 * Shows the player's inbox of received messages as rows of InboxItem prefabs inside a scroll list,
 * and handles clicks on them. Refresh splits MessageManager.Messages into groups and sizes the
 * content at 140 units per row. It then loads one prefab per row asynchronously; each load
 * callback writes its item into the _items slot for its row. Clicking an item claims its messages
 * through ReqManager, plays fly-out animations, and refreshes the list when the request calls
 * back. A reward-video row can appear at the top, and when the player is logged out of Facebook
 * with no rows, a connect panel replaces the list.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

public class InboxPopup : BasePopup {
	public InboxPopup() {
	}

	/// <summary>
	/// Set while a Facebook login started from the connect button is pending, so repeated taps
	/// start only one login.
	/// </summary>
	private bool _connecting;
	/// <summary>
	/// Indexed by row, not by load order: Refresh fills it with one null per row before the async
	/// loads start.
	/// </summary>
	private List<InboxItem> _items = new List<InboxItem>();

	protected override void Started() {
		base.Started();

		ButtonHelper btnInvite = transform.FindComponent<ButtonHelper>("bg/btnInvite");
		btnInvite.OnClicked = OnClickedInvite;

		ButtonHelper btnConnect = transform.FindComponent<ButtonHelper>("bg/fbConnect/btnConnect");
		btnConnect.OnClicked = OnClickedConnect;
	}

	public override void OnReuse() {
		base.OnReuse();
		// Refresh is deferred through OnStarted, so the lookups in Refresh run after Started has
		// set up the popup.
		OnStarted(() => {
			Refresh();
		});
	}

	private void OnClickedConnect(ButtonHelper btn, Vector2 p) {
		if(_connecting) {
			return;
		}

		_connecting = true;
		FBHelper.Instance.Login(() => {
			_connecting = false;
			Refresh();
		});
	}

	private void OnClickedAd() {
		SoundManager.Instance.FadeOutMusic(false, 0.5f);
		AnalyticsHelper.Send("showAds", "reward", "Life3");
		AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
	}

	private void OnAdClosed(AdManager.ResultType result) {
		SoundManager.Instance.FadeMusic(1f, 0.4f);

		// The ad callback can arrive after the popup was destroyed, so it must not touch the
		// transform then.
		if(IsDead)
			return;
		
		Refresh();
	}

	private void OnAdRewarded() {
		WaitingUI.Instance.Show();

		LOGReporter.WatchedAds(0);

		// After a 0.5 s wait behind WaitingUI, the life reward is shown as a GiftPopup built from
		// LifePopup.AdReward; closing it raises ChangedMessages and closes this inbox. Nothing is
		// shown while a scene change is in progress.
		DOVirtual.DelayedCall(0.5f, () => {
			WaitingUI.Instance.Hide();

			AnalyticsHelper.SendBuyItem(Common.Where, "life3");
			LOGReporter.UseItem(UserInfo.Instance.Level, "life3");
			LOGReporter.WatchedAds(0);

			if(!Common.Instance.ChangingScene) {
				var inst = GiftPopup.Load(LifePopup.AdReward);
				inst.OnClosed = () => {
					EventManager.TriggerEvent(EventName.ChangedMessages);

					if(!IsDead)
						Close(true);
				};
			}
		});
	}

	private void Refresh() {
		// 아이템 제거
		for(int i = 0; i < _items.Count; i++) {
			_items[i].Destroy();
		}
		_items.Clear();

		// 아이템 설정
		RectTransform parent = transform.FindComponent<RectTransform>("bg/list/Viewport/Content");
		List<Message> others = new List<Message>();
		List<Message> lives = new List<Message>();
		List<Message> askLives = new List<Message>();
		List<Message> coins = new List<Message>();
		// Walks the list from its end, so each group keeps the reverse of MessageManager.Messages
		// order. Send-life, ReceiveAskCoin and send-coin messages get their own groups; every
		// other type falls into others.
		for(int i = MessageManager.Messages.Count - 1; i >= 0; i--) {
			Message m = MessageManager.Messages[i];

			if(m.type == Message.Type.ReceiveSendLife) {
				lives.Add(m);
			} else if(m.type == Message.Type.ReceiveAskCoin) {
				askLives.Add(m);
			} else if(m.type == Message.Type.ReceiveSendCoin) {
				coins.Add(m);
			} else {
				others.Add(m);
			}
		}

		// 생명 광고 추가.
		bool AddLifeAd = 
			MessageManager.LifeMessageCount == 0 && 
			AdManager.IsReadyVideo() && 
			UserInfo.Instance.InfinityLife == 0 &&
			UserInfo.Instance.Life <= 2;

		// One row per ad, others, askLives and coins group that is present, plus one row per five
		// lives. Example: 12 lives, the ad and 1 other give 3 + 1 + 1 = 5 rows, so the content is
		// 700 high.
		int lineCount = Mathf.CeilToInt(lives.Count / 5f);
		lineCount += AddLifeAd ? 1 : 0;
		lineCount += others.Count > 0 ? 1 : 0;
		lineCount += askLives.Count > 0 ? 1 : 0;
		lineCount += coins.Count > 0 ? 1 : 0;
		parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, lineCount * 140);
		
		for(int i = 0; i < lineCount; i++) {
			_items.Add(null);
		}

		List<Message> sum = new List<Message>();
		int row = 0;

		if(AddLifeAd) {
			AddLifeAds(parent, row);
			row++;
		}
		
		if(others.Count > 0) {
			AddItem(others.ToArray(), parent, row);
			row++;
		}

		if(askLives.Count > 0) {
			AddItem(askLives.ToArray(), parent, row);
			row++;
		}

		if(coins.Count > 0) {
			AddItem(coins.ToArray(), parent, row);
			row++;
		}
		
		// Flushes a row each time i reaches 4, 9, 14 and so on, so each full row holds five lives;
		// the leftover is flushed below. Example: 12 lives give rows of 5, 5 and 2.
		for(int i = 0; i < lives.Count; i++) {
			sum.Add(lives[i]);
			if(i != 0 && i % 5 == 4) {
				AddItem(sum.ToArray(), parent, row);
				sum.Clear();
				row++;
			}
		}

		if(sum.Count > 0) {
			AddItem(sum.ToArray(), parent, row);
			row++;
		}

		// Rows are counted synchronously here, before any prefab has finished loading, so the
		// panel choice does not wait on the async loads.
		if(FBHelper.Instance.IsLoggedIn() || row > 0) {
			transform.Find("bg/list").gameObject.SetActive(true);
			transform.Find("bg/fbConnect").gameObject.SetActive(false);
		} else if(!FBHelper.Instance.IsLoggedIn()) {
			transform.Find("bg/list").gameObject.SetActive(false);
			transform.Find("bg/fbConnect").gameObject.SetActive(true);
		} 

		// _items.Count equals lineCount at this point, so the empty notice appears only when
		// logged in with no rows at all.
		transform.Find("bg/empty").gameObject.SetActive(FBHelper.Instance.IsLoggedIn() && _items.Count == 0);
	}

	private void AddLifeAds(RectTransform parent, int row) {
		Common.Instance.InstantiateResourceAsync<InboxItem>("prefabs/popup/message/inboxItemAds", (InboxItem t) => {
			// The load is async, so the popup may already be gone or the prefab may be missing;
			// then the row stays null.
			if(IsDead || t == null)
				return;
			
			t.AdsLives = true;
			t.Row = row;
			t.SetMessages(null);
			t.OnClicked = OnClickedItem;
			_items[row] = t;

			// Positions are measured from half the content height, stepping 140 per row. Example:
			// with 3 rows (height 420), row 0 sits at 210 - 69 = 141 and row 1 at 1.
			Vector2 pos = new Vector2(0f, parent.rect.height * 0.5f);
			pos.y -= 140 * row + 69;
			t.RectTransform.anchoredPosition = pos;

		}, parent);
	}

	private void AddItem(Message[] msgs, RectTransform parent, int row) {
		Common.Instance.InstantiateResourceAsync<InboxItem>("prefabs/popup/message/inboxItem", (InboxItem t) => {
			if(IsDead || t == null)
				return;
			
			t.Row = row;
			t.SetMessages(msgs);
			t.OnClicked = OnClickedItem;
			_items[row] = t;

			Vector2 pos = new Vector2(0f, parent.rect.height * 0.5f);
			pos.y -= 140 * row + 69;
			t.RectTransform.anchoredPosition = pos;
		}, parent);
	}

	private void OnClickedItem(InboxItem item, Message[] msgs) {
		// The reward-video row carries no messages, so it must be handled before msgs[0] is read.
		if(item.AdsLives) {
			OnClickedAd();
			return;
		}

		// An ask is answered through Facebook: logged out, the login comes first (as in
		// SendMessagePopup.Load) and the click is taken again once it succeeded.
		if(msgs[0].type != Message.Type.ReceiveSendLife && msgs[0].type != Message.Type.ReceiveSendCoin && !FBHelper.Instance.IsLoggedIn()) {
			FBHelper.Instance.Login(() => {
				if(!IsDead && FBHelper.Instance.IsLoggedIn())
					OnClickedItem(item, msgs);
			});
			return;
		}

		// The icon's world position is the start point of the fly-out animations.
		Transform icon = item.transform.Find("icon");
		Vector3 localpos = icon.parent.TransformPoint(icon.transform.localPosition);

		int count = msgs.Length;
		Message.Type mtype = msgs[0].type;

		// 생명인경우 카운트 체크
		if(mtype == Message.Type.ReceiveSendLife) {
			// Lives are not claimed while the count is at MaxLife or infinite lives are active;
			// the messages stay in the inbox.
			if(UserInfo.Instance.Life >= UserInfo.MaxLife || UserInfo.Instance.InfinityLife > 0) {
				PopupManager.Instance.ShowToast(MultiLang.Get("full_life"), new Vector3(0, item.transform.position.y + 30));
				return;
			}
		}

		if(mtype == Message.Type.ReceiveSendLife || mtype == Message.Type.ReceiveSendCoin) {
			// Resource 는 재시작하도록 한다.
			if(PopupManager.Instance.ResourceUI != null) {
				PopupManager.Instance.ResourceUI.PauseUpdate();
			}
		}
		
		// 생명을 가져오자
		count = ReqManager.Instance.ReceiveMessages(msgs, mtype, () => {
			if(!IsDead)
				Refresh();
		});

		// Messages of other types end here: they have no fly-out animation and no delayed
		// ChangedUserInfo.
		if(mtype != Message.Type.ReceiveSendLife && mtype != Message.Type.ReceiveSendCoin)
			return;
		
		float delay = 0;
		if(mtype == Message.Type.ReceiveSendLife) {
			// Each life flies out 0.1 s after the previous one. Coins use the same stagger, but
			// the loop stops after 10 animations however many coins were claimed.
			for(int i = 0; i < count; i++) {
				PopupManager.Instance.ThrowLife(localpos, 1f, null, delay);
				delay += 0.1f;
			}
		} else if(mtype == Message.Type.ReceiveSendCoin) {
			for(int i = 0; i < count; i++) {
				if(i >= 10)
					break;

				PopupManager.Instance.ThrowCoin(localpos, 1f, null, delay);
				delay += 0.1f;
			}
		}

		// The ChangedUserInfo event is delayed by 1 s, so displays update after the animations
		// have had time to play.
		DOVirtual.DelayedCall(1f, () => {
			EventManager.TriggerEvent(EventName.ChangedUserInfo);
		});
	}

	private void OnClickedInvite(ButtonHelper btn, Vector2 p) {
		AnalyticsHelper.Send("Invite", new Dictionary<string,object> {
			{ "From", "Inbox" },
			{ "Locale", Application.systemLanguage.ToString() }
		});
		// The analytics event tags the invite with this popup as its source and with the device
		// language.
		SocialHelper.Instance.Invite();
	}

	public static void Load() {
		PopupManager.Instance.LoadPopup("inbox");
	}
}
