/*
 * Popup that lets the player choose friends to receive a message of one type. Load makes sure the
 * user is logged in, opens the popup and calls setType, which defers all UI setup to the callback
 * passed to OnStarted. That callback fetches the friends MessageManager still allows, then shows
 * either an invite panel, an all-sent notice or one toggle per friend. Toggles are created
 * asynchronously into fixed slots, and the _ignoreToggleEvent flag keeps the select-all toggle and
 * the item toggles from re-triggering each other. Pressing send re-checks each checked friend's
 * cooldown and hands the list to ReqManager.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using DG.Tweening;

///////////////////////////////////////////////////////////////////////////
// 메세지보내기 팝업 (사랑 보내기, 사랑 요청하기)
///////////////////////////////////////////////////////////////////////////
public class SendMessagePopup : BasePopup
{
	private Message.Type _type;
	/// <summary>
	/// Indexed in parallel with _itemValues by sorted friend position; a slot stays null until its
	/// prefab has loaded.
	/// </summary>
	private Toggle[] _items;
	private string[] _itemValues;
	private Toggle _selectAll;
	/// <summary>
	/// Set while code changes toggle states, because setting isOn raises onValueChanged on that
	/// toggle.
	/// </summary>
	private bool _ignoreToggleEvent;
	private int _itemLoadCount;
	private List<string> _friends;

	protected override void OnDestroy()
	{
		base.OnDestroy();
		_items = null;
		_selectAll = null;
	}

	// 메세지 타입 설정
	public void setType(Message.Type type)
	{
		_type = type;

		OnStarted(()=>
		{
			MultiLangHelper title = TransformUtil.FindComponent<MultiLangHelper>(transform, "bg/titleBoard/title");
			ButtonHelper btnSend = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnSend");
			Image btnSendIcon = TransformUtil.FindComponent<Image>(btnSend.transform, "icon");
			MultiLangHelper btnSendText = TransformUtil.FindComponent<MultiLangHelper>(btnSend.transform, "txt");

			// Only SendLife gets the send texts and icon; every other type uses the ask ones.
			if (type == Message.Type.SendLife)
			{
				title.Code = "send_title";
				btnSendText.Code = "send_title";
				btnSendIcon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_heart_send");
			}
			else
			{
				title.Code = "ask_title";
				btnSendText.Code = "ask_title";
				btnSendIcon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_heart_ask");
			}
			btnSendText.Refresh();
			btnSendIcon.SetNativeSize();
			btnSend.GetComponent<UIAlignHelper>().Refresh();
			btnSend.AutoDisable = 1;

			btnSend.OnClicked = OnClickedSend;
			title.Refresh();

			_selectAll = TransformUtil.FindComponent<Toggle>(transform, "bg/selectAll");
			_selectAll.onValueChanged.AddListener(SelectAll);

			ScrollRect scroll = TransformUtil.FindComponent<ScrollRect>(transform, "bg/frame");
			RectTransform content = TransformUtil.FindComponent<RectTransform>(scroll.transform, "Viewport/Content");

			_friends = MessageManager.GetAvailableFriends(type);

			// No friends at all shows the invite panel; if every friend is on cooldown, the
			// all_sent or all_asked notice appears instead. Both branches disable btnSend, and
			// _items is only created in the third branch.
			if (FBHelper.Instance.Friends.Count == 0)
			{
				// 친구가 없을 때
				transform.Find("bg/invite").gameObject.SetActive(true);
				_selectAll.gameObject.SetActive(false);
				btnSend.interactable = false;

				ButtonHelper btnInvite = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/invite/btnInvite");
				btnInvite.OnClicked = OnClickedInvite;
			}
			else if (_friends.Count == 0)
			{
				// 모두 보냈을 때
				MultiLangHelper msg = TransformUtil.FindComponent<MultiLangHelper>(transform, "bg/cantsend");
				msg.gameObject.SetActive(true);
				if (type == Message.Type.SendLife)
					msg.Code = "all_sent";
				else
					msg.Code = "all_asked";
				msg.Refresh();
				_selectAll.gameObject.SetActive(false);
				btnSend.interactable = false;
			}
			else
			{
				// Sorting the ids fixes each friend's slot index and therefore its grid position.
				_friends.Sort();
				_items = new Toggle[_friends.Count];
				_itemValues = new string[_friends.Count];
				_itemLoadCount = 0;

				// Two columns, 85 units per row plus 16 of padding; 5 friends give 3 rows and a
				// height of 271.
				int row = Mathf.CeilToInt((float)FBHelper.Instance.Friends.Count / 2f);
				content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, row * 85 + 16);

				for (int i=0;i<_friends.Count;i++)
				{
					AddItem(_friends[i], content, i);
				}
			}
		});
	}

	// 보내기 버튼 클릭
	private void OnClickedSend(ButtonHelper btn, Vector2 p)
	{
		List<string> sendTo = new List<string>();
		// 체크된 항목만 읽기
		for (int i=0;i<_items.Length; i++)
		{
			// Slots whose prefab has not loaded are null and are skipped.
			if (_items[i] != null && _items[i].isOn)
			{
				// Cooldowns are checked again because time has passed since the list was built.
				if (MessageManager.CanDoAction(_itemValues[i], _type))
					sendTo.Add(_itemValues[i]);
			}
		}
		ReqManager.Instance.SendMessage(sendTo, _type);
		Close(true);
	}
	// 초대하기 버튼 클릭
	private void OnClickedInvite(ButtonHelper btn, Vector2 p)
	{
		AnalyticsHelper.Send("Invite", new Dictionary<string, object>() {
			{ "From", "SendMessage"},
			{ "Locale", Application.systemLanguage.ToString()}
		});
		SocialHelper.Instance.Invite();
	}

	// 모두선택
	private void SelectAll(bool selected)
	{
		if (_ignoreToggleEvent)
			return;

		// Set before the loop so OnClickedItem ignores each toggle change this loop causes.
		_ignoreToggleEvent = true;

		for (int i=0;i< _items.Length;i++)
		{
			if (_items[i] != null)
				_items[i].isOn = _selectAll.isOn;
		}

		_ignoreToggleEvent = false;
	}

	// 체크항목 추가
	private void AddItem(string fbid, RectTransform parent, int i)
	{
		Common.Instance.InstantiateResourceAsync<Toggle>("prefabs/popup/message/sendmsgItem", (Toggle t)=> {

			// IsDead covers the popup having closed before the prefab arrived.
			if (IsDead || t == null)
				return;

			_items[i] = t;
			_itemValues[i] = fbid;
				FBImage photo = TransformUtil.FindComponent<FBImage>(t.transform, "photo");
				photo.SetById(fbid);
				MultiLangHelper name = TransformUtil.FindComponent<MultiLangHelper>(t.transform, "name");
				name.Text.text = FBHelper.Instance.Friends[fbid];
				name.Refresh();

				// Even slots sit left at -116 and odd slots right at 116, with y measured down
				// from the content's top. For i = 3, x = 116 and row floor(1.5) = 1, so y =
				// height/2 - 85 - 54.5.
				Vector2 pos = new Vector2(i%2 == 0 ? -116 : 116, parent.rect.height * 0.5f);
				pos.y -= 85 * Mathf.FloorToInt(i / 2f) + 54.5f;
				t.GetComponent<RectTransform>().anchoredPosition = pos;

				t.onValueChanged.AddListener(OnClickedItem);
				_itemLoadCount++;
				// Loads can finish in any order; the select-all state is applied to all items only
				// after the last one arrives.
				if (_itemLoadCount == _friends.Count)
				{
					// 전체 선택
					SelectAll(_selectAll.isOn);
				}
			}, parent);
	}

	// 체크항목 클릭 이벤트
	private void OnClickedItem(bool selected)
	{
		if (_ignoreToggleEvent)
			return;
		// Counts the checked items, then turns select-all on when every item is checked and off
		// when any is not, with the guard set so SelectAll does not push that change back to the
		// items.
		int checkedCount = 0;
		for (int i=0;i<_items.Length;i++)
		{
			if (_items[i] != null && _items[i].isOn)
				checkedCount++;
		}
		_ignoreToggleEvent = true;
		if (_selectAll.isOn && checkedCount != _items.Length)
			_selectAll.isOn = false;
		else if (!_selectAll.isOn && checkedCount == _items.Length)
			_selectAll.isOn = true;
		_ignoreToggleEvent = false;
	}

	// 메세지 팝업 로드 (타입 : SendLife -> 사랑 보내기 / AskLife -> 사랑 요청하기)
	public static void Load(Message.Type type, bool slientLogin = true)
	{
		if (!FBHelper.Instance.IsLoggedIn())
		{
			// With slientLogin set, one login is attempted and Load re-enters with false, so it
			// never starts a second login; without it, a logged-out call just returns.
			if (slientLogin)
			{
				FBHelper.Instance.Login(()=> {
					if (FBHelper.Instance.IsLoggedIn())
						Load(type, false); // 로그인이 성공하면 재진입한다.
				});
			}
			return;
		}
		SendMessagePopup p = PopupManager.Instance.LoadPopup<SendMessagePopup>("sendmsg");
		p.setType(type);
		p.Show();
	}
}
