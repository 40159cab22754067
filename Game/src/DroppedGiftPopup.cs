/*
 * Offers a random free gift that the player claims by watching a rewarded video ad. Load rolls the
 * reward into a GiftInfo using static flags shared by every instance, and Init lays out either the
 * coin panel or the single-item panel for it. The confirm button starts the ad through AdManager.
 * OnAdRewarded rewrites the title and description and hands the same GiftInfo to GiftPopup, which
 * performs the collect step, while OnAdClosed closes this popup. OnAdRewarded reads the static
 * flags at reward time, so they describe whichever Load ran most recently.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

public class DroppedGiftPopup : BasePopup
{
	// ゲット済みフラグ
	private static bool _gotItem;
	// ゲット済みフラグ
	private static bool _gotLife;
	// ロードカウン
	private static int _loadCount = 0;

    // Round robinフラグ
    private bool _roundrobin;

    private GiftInfo _info;

	public DroppedGiftPopup() {
	}

    protected override void Started ()
    {
        base.Started();

        // The confirm button starts the ad rather than closing the popup. The background spin
        // below adds 360 degrees around z every 36 seconds, looping without end at linear speed.
        var adButton = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        adButton.OnClicked = OnClickedAd;
        adButton.SetAutoDisable(1, false);

        // 回転アクション
        transform.Find ("itembg1").DORotate (new Vector3 (0, 0, 360), 36.0f, RotateMode.WorldAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
    }

	// 読み込み
	public static DroppedGiftPopup Load() {
		
		var popup = PopupManager.Instance.LoadPopup<DroppedGiftPopup>("droppedGift");
        GiftInfo info = null;

		// The roll decides the item only in the later branches, through cumulative thresholds. For
		// example, 30 gives startitem_rocket and 85 gives startitem_raygun, provided the life and
		// coin branches above did not match.
		var pVal = Util.Random(0, 99);

		_loadCount++;

		// ライフフラグ
		bool fPos = true;
		_gotLife = false;
		// Lives come first when all of these hold: no infinite life was active at start, lives are
		// below UserInfo.MaxLife, level is under 20, and a second random draw is above 0. This
		// branch ignores pVal.
		if (UserInfo.Instance.InitInfinityLife == 0 && UserInfo.Instance.Life < UserInfo.MaxLife && UserInfo.Instance.Level < 20 && Util.Random(0, 1) > 0) {
			fPos = false;
			_gotLife = true;
			info = new GiftInfo()
				.Add("life", 4);
			info.desc = MultiLang.Get("ad_lives");
		}
		// コインボーナス
		else if(_gotItem) {
			fPos = false;
			info = new GiftInfo()
				.Add("coin", 100);
			info.desc = MultiLang.Get("ad_coins");
		}
		// ライフボーナス
		else if (pVal <= 10 && UserInfo.Instance.InitInfinityLife == 0 && MessageManager.LifeMessageCount < 5) {
			fPos = false;
			_gotLife = true;
			info = new GiftInfo()
				.Add ("life", 4);
			info.desc = MultiLang.Get("ad_lives");
		} else if(pVal <= 45) {
            info = new GiftInfo()
                .Add("startitem_rocket", 1);
            info.desc = MultiLang.Get("desc_startitem_rocket");
        } else if(pVal <= 80) {
            info = new GiftInfo()
                .Add("startitem_bomb", 1);
            info.desc = MultiLang.Get("desc_startitem_bomb");
        } else if(pVal <= 90) {
            info = new GiftInfo()
                .Add("startitem_raygun", 1);
            info.desc = MultiLang.Get("desc_startitem_raygun");
        } else if(pVal <= 96) {
			info = new GiftInfo()
				.Add("gameitem_hammer", 1);
			info.desc = MultiLang.Get("desc_gameitem_hammer");
		} else if(pVal <= 98) {
			info = new GiftInfo()
				.Add("gameitem_rocket_h", 1);
			info.desc = MultiLang.Get("desc_gameitem_rocket_h");
		} else if(pVal <= 99) {
			info = new GiftInfo()
				.Add("gameitem_rocket_v", 1);
			info.desc = MultiLang.Get("desc_gameitem_rocket_v");
		} else {
            info = new GiftInfo()
                .Add("startitem_rocket", 1);
            info.desc = MultiLang.Get("desc_startitem_rocket");
        }

		// fPos stays true only in the item branches, which is what turns the next call into a coin
		// bonus.
		_gotItem = fPos;

		popup.Init(info);
		return popup;
	}

	public void Init(GiftInfo giftInfo) {
        // The layout work, including assigning _info, is passed to OnStarted; until that callback
        // runs, _info stays null.
        OnStarted (() => {
            SoundManager.Instance.PlayEffect("dailybonus_enter");
			_info = giftInfo;

			TransformUtil.FindComponent<MultiLangHelper>(transform, "txtDesc").SetText(_info.desc);
            
			if (_info.gifts.ContainsKey("coin")) {
				transform.Find ("coin").gameObject.SetActive (true);
				var image = TransformUtil.FindComponent<Image> (this.transform, "coin/icon");
                image.gameObject.SetActive(true);
                // Amounts up to 100 use the small coin sprite at 0.7 scale. Load's coin bonus is
                // always 100, so it takes this path.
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
                // Only the first key in GiftInfo.SortedKeys order is shown, even when the gift
                // holds several.
                for (var i = 0; i < keys.Count && i < 1; i++) {
                    string key = keys [i];
                    var count = _info.gifts [key].Get();
                    if (keys[i] == "infinitylife") {
					
                        // 無限ライフ
                        image.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[key].sprite);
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
                        if (GiftPopup.IconMap.ContainsKey (key)) {
                            image.sprite = Common.Instance.LoadResource<Sprite> (GiftPopup.IconMap [key].sprite);
                        } else {
                            image.gameObject.SetActive (false);
                        }
                        imgtx.Text = "x"+count;
                    }
                    // The image is hidden when the key has no IconMap entry, so this check also
                    // keeps the IconMap indexer below from throwing KeyNotFoundException.
                    if (image.gameObject.activeSelf) {
                        image.SetNativeSize ();
                        float s = GiftPopup.IconMap [key].scale;
                        image.transform.localScale = new Vector3 (s, s, 1);
                    }
				}
			}
		});
	}

	private void OnClickedAd(ButtonHelper btn, Vector2 p) {
        // _info is still null if Init's callback has not run; the popup then just closes without
        // showing an ad.
        if (_info == null) {
            Close();
            return;
        }

        SoundManager.Instance.FadeOutMusic(false, 0);
        AnalyticsHelper.Send ("showAds", "reward", "dropGift");

        // OnAdRewarded grants the reward and OnAdClosed handles the end of the ad; each does its
        // own button and close handling.
        AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
	}

    private void OnAdClosed(AdManager.ResultType result) {
        // Music is restored before the IsDead check, so this happens even when the popup is
        // already gone.
        SoundManager.Instance.FadeMusic(1, 0.4f);
        if (IsDead) {
            return;
        }

        // On cancel or failure the confirm button stays visible, and any other result hides it.
        // Both paths close this popup.
        if (result == AdManager.ResultType.Cancel || result == AdManager.ResultType.Failed) {
        } else {
            TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm").gameObject.SetActive(false);
        }
        Close();
    }

    private void OnAdRewarded() {
        LoadingUI.SkipAdOnce = true;

        if (!IsDead) {
            TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm").gameObject.SetActive(false);
        }
        WaitingUI.Instance.Show();
        // Runs after 0.5 seconds on the time-scaled clock, since the false argument turns off
        // DOTween's ignoreTimeScale. It hides the waiting UI and logs the watch. GiftPopup opens
        // only when no scene change is in progress.
        DOVirtual.DelayedCall(0.5f, () => {
            WaitingUI.Instance.Hide();
            // ログ計測
            LOGReporter.WatchedAds(3);

            if (!Common.Instance.ChangingScene) {
                _info.title = "BONUS";
                // The static flags reflect the latest Load: lives first; otherwise "not an item"
                // means coins; otherwise an item, which gets a generic text. Reading gifts["life"]
                // or gifts["coin"] requires that entry to exist in _info.
                if (_gotLife) {
                    _info.desc = MultiLang.Get("got_3lives").Replace("$$", _info.gifts["life"].Get().ToString());

                } else if (!_gotItem) {
                    _info.desc = MultiLang.Get("got_coins").Replace("$$", _info.gifts["coin"].Get().ToString());

                } else {
                    _info.desc = MultiLang.Get("got_item");
                }

                GiftPopup.Load(_info);
            }
        }, false);
    }


}
