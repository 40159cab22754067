/*
 * Describes a reward as a GiftInfo and shows it in a popup that also claims it. Load opens the
 * "gift" popup; Init fills the title, the description and either the coin panel or the first item
 * in SortedKeys order. Init then snapshots current lives, pauses the resource UI and sends the
 * gift through ReqManager.CollectGift. Confirm, or Escape while this is the top popup, throws
 * hearts or coins from the button, raises change events after the throws and closes. IconMap,
 * filled by the static constructor, maps item ids to a sprite path and scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

// ごほうびギフトポップアップ
public class GiftInfo {
    /// <summary>
    /// GiftPopup.Init replaces title and desc with special localized text when this is "creward" or
    /// "wereward".
    /// </summary>
    public string code;
    public string title;
    public string desc;
    /// <summary>
    /// Maps item id to amount; for "infinitylife" the display code reads the amount as seconds.
    /// </summary>
    public Dictionary<string, CryptInt> gifts = new Dictionary<string, CryptInt>();

    /// <summary>
    /// Display priority: getSortedKeys orders gifts by this list, and both popups show only its
    /// first match.
    /// </summary>
    public static string[] SortedKeys = new string[]{
        "infinitylife",
        "life",
        "coin",
        "gameitem_rocket_h",
        "gameitem_rocket_v",
		"gameitem_hammer",
        "startitem_raygun",
        "startitem_bomb",
        "startitem_rocket"
    };

    /// <summary>
    /// Ids in gifts that are absent from SortedKeys are left out. For example, a gift holding coin
    /// and life returns life, then coin.
    /// </summary>
    public List<string> getSortedKeys() {
        var ret = new List<string> ();
        for (var i = 0; i < GiftInfo.SortedKeys.Length; i++) {
            if (gifts.ContainsKey (GiftInfo.SortedKeys [i])) {
                ret.Add (GiftInfo.SortedKeys [i]);
            }
        }
        return ret;
    }
    /// <summary>
    /// Dictionary.Add throws ArgumentException if itemId is already present, so each id can be
    /// added only once. Returning this lets calls chain.
    /// </summary>
    public GiftInfo Add(string itemId, int count) {
        gifts.Add (itemId, new CryptInt (count));
        return this;
    }
}

public class GiftPopup : BasePopup
{
	public GiftPopup() {
	}

    public class IconInfo {
        public string sprite;
        public float scale;
    }
    /// <summary>
    /// Filled by the static constructor before GiftPopup is first used. Display code checks a key
    /// before indexing, except for infinitylife, which is always registered.
    /// </summary>
    public static Dictionary<string, IconInfo> IconMap;

    private GiftInfo _info;
    private int currentLives;

    /// <summary>
    /// Returns a fresh copy of the keys, so callers can change the list without touching IconMap.
    /// </summary>
    public static List<string> Availables {
        get {
            return new List<string>(IconMap.Keys);
        }
    }
    /// <summary>
    /// scale defaults to 1; repeating an itemid throws, as Dictionary.Add does.
    /// </summary>
    public static void AddInfo(string itemid, string sprite, float scale=1) {
        var info = new IconInfo();
        info.sprite = sprite;
        info.scale = scale;
        IconMap.Add(itemid, info);
    }

    static GiftPopup() {
        IconMap = new Dictionary<string, IconInfo>();
        AddInfo("life", "ui/common/img_heart");
        // Shares the heart sprite; Init overlays the infinity image on top of it.
        AddInfo("infinitylife", "ui/common/img_heart");
        AddInfo("coin", "ui/common/img_coin");
        AddInfo ("startitem_rocket", "ui/shop_item/startitem_rocket");
        AddInfo ("startitem_bomb", "ui/shop_item/startitem_bomb");
        AddInfo ("startitem_raygun","ui/shop_item/startitem_raygun");
		AddInfo ("gameitem_hammer", "ui/shop_item/gameitem_hammer");
        AddInfo ("gameitem_rocket_h","ui/shop_item/gameitem_rocket_h");
        AddInfo ("gameitem_rocket_v", "ui/shop_item/gameitem_rocket_v");
    }

	protected override void Started ()
	{
		base.Started ();

        var button = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnConfirm");
        button.OnClicked = OnClickedConfirm;
        button.SetAutoDisable(1, false);

        // 回転アクション
        transform.Find ("itembg1").DORotate (new Vector3 (0, 0, 360), 36.0f, RotateMode.WorldAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
    }

    public static GiftPopup Load(GiftInfo info) {
        var popup = PopupManager.Instance.LoadPopup<GiftPopup>("gift");
        popup.Init(info);
        return popup;
    }

	public void Init(GiftInfo giftInfo) {
        OnStarted (() => {
            SoundManager.Instance.PlayEffect("dailybonus_enter");
            var title = giftInfo.title;
            var desc = giftInfo.desc;

            // If either localized string is non-empty, both replace the given title and
            // description, even if the other one is empty.
            if (giftInfo.code == "creward") {
                var s = MultiLang.Get("fb_connect_success");
                var d = MultiLang.Get("fb_connected");
                if (!string.IsNullOrEmpty(s) || !string.IsNullOrEmpty(d)) {
                    title = s;
                    desc = d;
                }
            } else if (giftInfo.code == "wereward") {
                var s = MultiLang.Get("gift");
                var d = MultiLang.Get("goodtime");
                if (!string.IsNullOrEmpty(s) || !string.IsNullOrEmpty(d)) {
                    title = s;
                    desc = d;
                }
            }

            var titleTextMl = TransformUtil.FindComponent<MultiLangHelper>(transform, "titleBoard/title");
            // The helper's code is cleared and refreshed before the text is set, so the explicit
            // title is the last write.
            titleTextMl.Code = string.Empty;
            titleTextMl.Refresh();
            titleTextMl.Text.text = title;
            
            var descTextMl = TransformUtil.FindComponent<MultiLangHelper>(transform, "desc");
            descTextMl.Code = string.Empty;
            descTextMl.Refresh();
            descTextMl.Text.text = desc;
			_info = giftInfo;

			if (_info.gifts.ContainsKey ("coin")) {
				transform.Find ("coin").gameObject.SetActive (true);
				var image = TransformUtil.FindComponent<Image> (this.transform, "coin/icon");
				image.gameObject.SetActive (true);
                // Same coin layout as DroppedGiftPopup: amounts up to 100 use the small coin
                // sprite at 0.7 scale.
                if (_info.gifts["coin"].Get() <= 100) {
                    image.sprite = Common.Instance.LoadResource<Sprite> ("ui/common/img_coin");
                    image.transform.localScale = new Vector3 (0.7f, 0.7f, 1);
                }
                image.SetNativeSize ();
				TransformUtil.FindComponent<ImageText> (this.transform, "coin/count").CurrentNumber = _info.gifts ["coin"].Get();
			} else {
				transform.Find ("etc").gameObject.SetActive (true);
                var image = TransformUtil.FindComponent<Image> (this.transform, "etc/icon");
                var mult = TransformUtil.FindComponent<MultiLangHelper>(this.transform, "etc/txt");
                var imgtx = TransformUtil.FindComponent<ImageText> (this.transform, "etc/count");

                var keys = _info.getSortedKeys();
                // Only the first key in SortedKeys order is displayed.
                for (var i = 0; i < keys.Count && i < 1; i++) {
                    string key = keys [i];
                    var count = _info.gifts [key].Get();
                    if (keys[i] == "infinitylife") {
					
                        // 無限ライフ
                        image.sprite = Common.Instance.LoadResource<Sprite>(IconMap[key].sprite);
                        var img = Common.Instance.InstantiateResource<Image> ("prefabs/ui/emptyImg", image.transform);
                        img.sprite = Common.Instance.LoadResource<Sprite> ("ui/common/img_infinity_big");
                        img.SetNativeSize ();
                        img.rectTransform.anchoredPosition = new Vector2 (0f, -3f);
                        imgtx.gameObject.SetActive (false);
                        mult.gameObject.SetActive (true);
                        mult.OnStarted(() => {
                            // 無限ライフ
                            long d = count / 86400;
                            if (d > 1) {
                                count %= 86400;
                                int h = Mathf.RoundToInt(count / 3600);
                                if (h > 0) {
                                    mult.Text.text = MultiLang.Get("#dd").Replace("$$", d.ToString()) + " " + MultiLang.Get("#hh").Replace("$$", h.ToString());
                                } else {
                                    mult.Text.text = MultiLang.Get("#dd").Replace("$$", d.ToString());
                                }
                            } else {
                                int h = Mathf.RoundToInt(count / 3600);
                                mult.Text.text = MultiLang.Get("#hh").Replace("$$", h.ToString());
                            }
                        });
                    
                    } else {
                        imgtx.gameObject.SetActive (true);
                        mult.gameObject.SetActive (false);
                    
                        // 通常アイテム
                        if (IconMap.ContainsKey (key)) {
                            image.sprite = Common.Instance.LoadResource<Sprite> (IconMap [key].sprite);
                        } else {
                            image.gameObject.SetActive (false);
                        }
                        imgtx.Text = "x"+count;
                    }
                    // A key without an IconMap entry hides the image, which also skips the IconMap
                    // indexer below.
                    if (image.gameObject.activeSelf) {
                        image.SetNativeSize ();
                        float s = IconMap [key].scale;
                        image.transform.localScale = new Vector3 (s, s, 1);
                    }
				}
			}

            // Records lives at display time. OnClickedConfirm uses this to decide how many hearts
            // fit under UserInfo.MaxLife and how many go to the inbox.
            currentLives = UserInfo.Instance.Life;

            if (PopupManager.Instance.ResourceUI != null) {
                PopupManager.Instance.ResourceUI.PauseUpdate();
            }
            // Collection is requested as soon as the popup starts, independent of the confirm
            // press; the callback ignores the reply.
            ReqManager.Instance.CollectGift(_info, (IDictionary ret) => {
            });
        });
	}

	private void OnClickedConfirm(ButtonHelper btn, Vector2 p) {
        if (_info == null) {
            Close();
            return;
        }

		// Computes the button's world position, which is the start point for every thrown icon.
		Vector3 pos = btn.transform.parent.TransformPoint(btn.transform.localPosition);
        // オフセットタイム
		float delay = 0f;
		bool inboxUpdate = false;

		// Infinite life takes precedence: a gift containing it throws one icon and no single
		// lives.
		if (_info.gifts.ContainsKey ("infinitylife") && _info.gifts ["infinitylife"].Get() > 0) {
			PopupManager.Instance.ThrowInfinityLife (pos, 1);
		} else if (_info.gifts.ContainsKey ("life") && _info.gifts ["life"].Get() > 0) {
            // With diff 2 and 4 lives, hearts 0 and 1 go to the life bar at 0 and 0.1 s, and
            // hearts 2 and 3 go to the inbox at 0.2 and 0.3 s. inboxUpdate is then set.
            int diff = UserInfo.MaxLife - currentLives;
            for (int i = 0; i < _info.gifts["life"].Get(); i++) {
                if (i < diff) {
                    PopupManager.Instance.ThrowLife(pos, 1, null, delay);
                } else {
                    inboxUpdate = true;
                    PopupManager.Instance.ThrowLifeToInbox(pos, 1, null, delay);
                }
                delay += 0.1f;
            }

		}

        // Coin throws restart at 0. Five icons are thrown regardless of the amount, leaving delay
        // at 0.5; for a gift without coins, delay is 0 here even after lives.
        delay = 0f;
        if (_info.gifts.ContainsKey("coin") && _info.gifts["coin"].Get() > 0) {
            for (int i = 0; i < 5; i++) {
                PopupManager.Instance.ThrowCoin(pos, 1, null, delay);
                delay += 0.1f;
            }
        }

        // Once delay has passed, user info changes are always signalled, and messages only if a
        // heart went to the inbox.
        DOVirtual.DelayedCall(delay, () => {
            EventManager.TriggerEvent (EventName.ChangedUserInfo);
            if (inboxUpdate) {
                // インボックス更新
                EventManager.TriggerEvent(EventName.ChangedMessages);
            }
        });

		Close();
	}

    private void Update() {
		// Escape acts like the confirm button, but only when this is the top popup and Closable is
		// true.
		if(Input.GetKeyDown(KeyCode.Escape) && PopupManager.Instance.GetLastPopup() == this ) {
            if (Closable) {
                OnClickedConfirm(TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnConfirm"), Vector2.zero);
            }
        }
    }
}
