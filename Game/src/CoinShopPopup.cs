/*
 * Runs the coin shop popup. It holds five purchase slots, each bought through IAPHelper, and one
 * free-coin button that plays a rewarded video. The free button runs on a cooldown: "adrtc100"
 * holds the time of the last reward and AdRewardInterval holds the wait length. Update calls
 * Refresh every half second to switch the button between its ready state and an mm:ss countdown.
 * Load chooses between two prefabs by the "ut" count, and Started uses the same threshold to
 * shrink the layout. While a purchase is pending, _buying blocks further purchases and refreshes.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class CoinShopPopup : BasePopup
{
	public bool Bought = false;
	public string Where;
	ButtonHelper _btnAd;
	private GiftInfo AdReward
	{
		get
		{
			GiftInfo info = new GiftInfo();
			info.title = MultiLang.Get("reward");
			info.desc = MultiLang.Get("got_coins").Replace("$$","100");
			info.gifts.Add("coin", new CryptInt(100));
			return info;
		}
	}
	
	/// <summary>
	/// The normal wait between rewards, in seconds. OnAdRewarded sets ten times this value (6000 s)
	/// after every third reward.
	/// </summary>
	private const int DefaultInterval = 600;	// 10분

	static int AdRewardInterval
	{
		get
		{
			return SaveHelper.Instance.GetInt("adric100", DefaultInterval);
		}

		set
		{
			SaveHelper.Instance.Put("adric100", value);
		}
	}

	/// <summary>
	/// Update adds frame time until it reaches 0.5 s, then resets and refreshes, so the countdown
	/// is redrawn about twice a second and not on every frame.
	/// </summary>
	private const float UpdateInterval = 0.5f;
	float _updateCount = 0;
    public bool _buying = false;
    private List<ButtonHelper> _buyButtons = new List<ButtonHelper>();
    
    protected override void OnDestroy()
    {
        base.OnDestroy();
        _btnAd = null;
        _buyButtons = null;
    }

    private void Update()
    {
        if(_updateCount < UpdateInterval)
        {
            _updateCount +=Time.deltaTime;
        }
        else
        {
            _updateCount = 0;
            Refresh();
        }
    }

    protected override void Started ()
	{
		int userTry = SaveHelper.Instance.GetInt("ut", 0);

		// The "ut" count is below 3, which is the same threshold that makes Load pick the
		// "coinshop" prefab. Shrinks are subtracted from 1 one after another: a 3:4 screen that is
		// also an ad target and has a banner ends at 1 - 0.1 - 0.05 - 0.07 = 0.78.
		if (userTry < 3)
		{
			Vector3 scale = Vector3.one;

			if (Util.IsRatio34())
			{
				scale -= new Vector3(0.1f, 0.1f, 0);
			}

			ExtraMarginY -= 20;

			// 20190926 광고보이기로 사이즈 조정
			if (Session.IsInterstitialTarget() || Session.IsBannerTarget())	{
				scale -= new Vector3(0.05f, 0.05f, 0);
                Transform tr = transform.Find("ad_desc");
                tr.gameObject.SetActive(true);
				ExtraMarginY += 25;
			}

            if(Common.ShowedBanner)
            {
                scale -= new Vector3(0.07f, 0.07f, 0);
            }

			transform.localScale = scale;
		} else {
        // 20190926 광고보이기로 사이즈 조정
        	if (Session.IsInterstitialTarget() || Session.IsBannerTarget()) {
                Transform tr = transform.Find("ad_desc");
				tr.gameObject.SetActive(true);
			}
        }
		
		// The scale and ExtraMarginY are adjusted before the base Started runs, so they are
		// already in place when it executes.
		base.Started();		

		Bought = false;
		// Requires IAPItemID.CoinShopIds to hold at least five ids. Each slot adds two buttons to
		// _buyButtons, so with the ad button the list holds 11.
		for (int i = 0; i < 5; ++i) {
			InitItem(i);
		}
		

		_btnAd = TransformUtil.FindComponent<ButtonHelper>(transform, "itemad/btnBuy");
		userTry = SaveHelper.Instance.GetInt("ut", 0);
		if (userTry < 3)
			_btnAd.SetAutoDisable(1, true);
		_btnAd.OnClicked = OnClickedAd;
        _buyButtons.Add(_btnAd);

		Refresh();
	}

	public static bool AdRewardTime()
	{
		long adCanRewardTime = SaveHelper.Instance.GetLong("adrtc100");
		// True only once more than AdRewardInterval seconds have passed since the stored reward
		// time.
		return (Util.NowUnixTimeStamp() - adCanRewardTime) > AdRewardInterval;
	}

	void Refresh()
	{

        // Skipped while a purchase is pending so that the ad button stays disabled along with the
        // others.
        if(_buying == true)
        {
            return;
        }

		if(AdRewardTime() == true)
        {
            if(AdManager.IsReadyVideo())
            {
                if(_btnAd.interactable == false)
                {
                    _btnAd.interactable = true;
                    _btnAd.SetAutoDisable(1, true);
                    _btnAd.transform.Find("icon").gameObject.SetActive(true);
                    _btnAd.transform.Find("txtFree").gameObject.SetActive(true);
                }
            }
            else
            {
                if(_btnAd.interactable == true)
                {
                    _btnAd.interactable = false;
                }
            }

			Transform trAdIcon = _btnAd.transform.Find("icon");
			if(trAdIcon.gameObject.activeSelf == false)
			{
				trAdIcon.gameObject.SetActive(true);
				Transform trAdTxt = _btnAd.transform.Find("txtFree");
				trAdTxt.gameObject.SetActive(true);

				Transform trAdTime = _btnAd.transform.Find("time");
				trAdTime.gameObject.SetActive(false);
			}
        }
        else
        {
            if(_btnAd.interactable == true)
            {
                _btnAd.interactable = false;
            }

			ImageText trAdTimeTxt = TransformUtil.FindComponent<ImageText>(_btnAd.transform, "time");
			if(trAdTimeTxt.gameObject.activeSelf == false)
			{
				trAdTimeTxt.gameObject.SetActive(true);

				_btnAd.transform.Find("icon").gameObject.SetActive(false);
				_btnAd.transform.Find("txtFree").gameObject.SetActive(false);
			}
            // Seconds left are split into minutes and seconds. For example, with a 600 s interval
            // and 130 s passed, 470 s remain, which shows as 07:50.
            long adRemainSec = AdRewardInterval - (Util.NowUnixTimeStamp() - SaveHelper.Instance.GetLong("adrtc100"));
            long adRemainMin = adRemainSec / 60;
            adRemainSec %= 60;
            trAdTimeTxt.Text = adRemainMin.ToString("D2") + ":" + adRemainSec.ToString("D2");
        }
	}

	void OnClickedAd(ButtonHelper btn, Vector2 p)
	{
		SoundManager.Instance.FadeOutMusic(false, 0);


		AnalyticsHelper.Send("showAds", "reward", "coin100", false);

		AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
	}

    void OnAdClosed(AdManager.ResultType result)
    {
        SoundManager.Instance.FadeMusic(1, 0.4f);
        // The popup may have been closed while the video played, so Refresh runs only while it is
        // still alive.
        if(IsDead == true)
        {
            return;
        }

        Refresh();
    }

	void OnAdRewarded()
	{
		if(IsDead == false)
		{
			Refresh();
		}
		SaveHelper.Instance.Remove("ffct", true);
		// Refresh above still sees the old timestamp. The next Update refresh, within half a
		// second, picks up this new time and starts the countdown.
		SaveHelper.Instance.Put("adrtc100", Util.NowUnixTimeStamp());

		int cnt = SaveHelper.Instance.GetInt("adrcc100", 0) + 1;
		// The counter rises with each reward. On the third, the interval grows to 6000 s and the
		// counter resets to 0. Otherwise the interval returns to 600 s.
		if(cnt >= 3)
        {
            AdRewardInterval = DefaultInterval * 10;
            SaveHelper.Instance.Put("adrcc100", 0);
        }
        else
        {
            AdRewardInterval = DefaultInterval;
            SaveHelper.Instance.Put("adrcc100", cnt);
        }
		LOGReporter.WatchedAds(2);
		GiftPopup.Load(AdReward);
	}

    void InitItem(int i)
    {
		IAPItem item = IAPConfig.Instance.GetItem(IAPItemID.CoinShopIds[i]);

		TransformUtil.FindComponent<ImageText>(transform, "item"+i+"/coin").CurrentNumber = item.coin.Get();

		Transform trExtraLife = transform.Find("item"+i+"/icon/extraLife");

		//0이면 무제한 목숨 지급 상품이 아니다
		if(trExtraLife != null)
		{
			if(item.infinityLife.Get() == 0)
			{
				trExtraLife.gameObject.SetActive(false);
			}
			else
			{
				MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(trExtraLife, "txt");

				// The hour text is written in the helper's OnStarted callback, and the "#hh" text
				// is used with its number token removed, as a smaller unit suffix.
				txt.OnStarted(()=>
				{
					// infinityLife is in seconds, and integer division by 3600 truncates before
					// RoundToInt. So 5400 shows 1, and 7200 shows 2.
					int intHour = Mathf.RoundToInt(item.infinityLife.Get() / 3600);

					txt.Text.text = intHour + "<size=20>"+MultiLang.Get("#hh").Replace("$$", string.Empty)+"</size>";
				});
			}
		}

        string itemid = "item" + i;

        // ButtonHelper
        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, itemid + "/btnBuy");
        // Both the buy button and the whole slot carry the item id in UserObject. OnClickedBuy
        // reads it back to decide which product to buy.
        btn.UserObject = item.itemId;
        btn.OnClicked = OnClickedBuy;
        _buyButtons.Add(btn);
        btn = TransformUtil.FindComponent<ButtonHelper>(transform, itemid);
        btn.UserObject = item.itemId;
        btn.OnClicked = OnClickedBuy;
        _buyButtons.Add(btn);
    }

    void OnClickedBuy(ButtonHelper btn, Vector2 p)
    {
        if(_buying == true)
        {
            return;
        }
        
        // All buttons, the ad button included, are disabled for the whole purchase. The callback
        // clears _buying and shows or hides the waiting UI.
        _buying = true;

        for(int i = 0; i < _buyButtons.Count; ++i)
        {
            _buyButtons[i].interactable = false;
        }

        WaitingUI.Instance.Show();

        IAPHelper.Instance.Buy(Where, btn.UserObject.ToString(), delegate (IAPHelperResult result) {
			WaitingUI.Instance.Hide();
			_buying = false;
            if(result.error == 0)
            {
                Bought = true;
                if(IsDead == false)
                {
                    // On success the popup closes with no transition and leaves Bought set so that
                    // callers can check it.
                    CloseTransition = Transition.None;
                    Close();
                }
            }
            else
            {
                if(IsDead == false)
                {
                    // On failure the buttons are re-enabled, but only while the popup still
                    // exists.
                    for(int i = 0; i < _buyButtons.Count; ++i)
                    {
                        _buyButtons[i].interactable = true;
                    }
                }
            }
        });
	}

    public static CoinShopPopup Load(string where)
    {
        // Any open coin shop is closed first, so that only one instance is shown. The threshold of
        // 3 on "ut" matches the layout choice in Started.
        PopupManager.Instance.ClosePopup(typeof(CoinShopPopup));

        CoinShopPopup shop;
        if(SaveHelper.Instance.GetInt("ut", 0) < 3)
        {
            shop = PopupManager.Instance.LoadPopup<CoinShopPopup>("coinshop");
        }
        else
        {
            shop = PopupManager.Instance.LoadPopup<CoinShopPopup>("coinshopv2");
        }
        shop.Where = where;
        return shop;
    }
}
