/*
 * Shows the stored limited-time discount offer and sells it. Started scales the popup for screen
 * ratio, ads and banner, reads the offer id saved under "ltoffer", and closes at once if that id
 * has no original item. Otherwise it fills in coins, original and discounted price, infinite-life
 * hours and the discount percent, then starts the countdown. OnClickedBuy runs the purchase
 * through IAPHelper, and on success removes the saved offer and its end time and raises
 * RemovedLimitedTimeOffer. After the opening transition, Animate plays the stamp and price
 * animation once, and Update refreshes the countdown about every second.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using DG.Tweening;

public class LimitedTimeOffer : BasePopup
{
    /// <summary>
    /// Blocks a second purchase while a Buy request is pending; it is cleared when the purchase
    /// callback runs on a living popup.
    /// </summary>
    public bool _buying;
    /// <summary>
    /// Set by Animate, so OnTransitionCompleted starts the animation only while it is still false.
    /// </summary>
    bool animated = false;
    /// <summary>
    /// Time.time of the last countdown refresh, compared in Update.
    /// </summary>
    float _lastRefreshTime = 0f;

    // TEST CODE
    static int testOfferIdx = 0;
    // TEST CODE
    
    static string[] _soltelioSound = new string[]{"soltelio_happy1", "soltelio_happy2", "soltelio_happy3", "soltelio_happy4", "soltelio_happy5"};

    /// <summary>
    /// The scale reductions stack. On a 3:4 screen for an ad target with a banner shown, x and y
    /// become 1 - 0.1 - 0.05 - 0.07 = 0.78, while z stays 1.
    /// </summary>
    protected override void Started ()
    {
        Vector3 scale = Vector3.one;
        if (Util.IsRatio34())
            scale -= new Vector3(0.1f, 0.1f, 0f);

        // Net margin is -10 normally and +15 when the ad description is shown.
        ExtraMarginY -= 10f;

        if (Session.IsInterstitialTarget() || Session.IsBannerTarget())
        {
            scale -= new Vector3(0.05f, 0.05f, 0f);
            transform.Find("ad_desc").gameObject.SetActive(true);

            ExtraMarginY += 25f;            
        }

        if (Common.ShowedBanner == true)
        {
            scale -= new Vector3(0.07f, 0.07f, 0f);
        }

        transform.localScale = scale;

        base.Started ();
    
        // The saved offer id; the test-account branch below may replace it.
        string id = SaveHelper.Instance.GetString("ltoffer");
        
        // TEST CODE
        if (FBHelper.Instance.IsLoggedIn() && FBHelper.Instance.FBID == "100000000000001")
        {
            // Each opening advances a static index, so successive popups step through every offer
            // id and then wrap back to the first.
            id = IAPItemID.LimitedTimeOffers[testOfferIdx];
            testOfferIdx ++;

            if (testOfferIdx >= IAPItemID.LimitedTimeOffers.Length)
                testOfferIdx = 0;
        }

        // Origianls maps a discounted id to its original id. An id without an entry cannot be
        // priced, so the popup closes before anything is filled in.
        if (IAPConfig.Instance.Origianls.ContainsKey(id) == false)
        {
            Close(true);
            return;
        }

        SaveHelper.Instance.Put("nfltoffer", true, false);

        // The original item only supplies the struck-through price. Coins, the new price, life
        // hours, the sale percent and the id to buy all come from the discounted item.
        IAPItem orgItem = IAPConfig.Instance.GetItem(IAPConfig.Instance.Origianls[id]);
        IAPItem discountItem = IAPConfig.Instance.GetItem(id);

        TransformUtil.FindComponent<ImageText>(transform, "bg/img_specialoffer/price_bg/coins/coin").CurrentNumber = discountItem.coin.Get();
        // Only the original price gets the "$ " prefix; the discounted price is written without
        // it.
        TransformUtil.FindComponent <Text>(transform, "bg/img_specialoffer/price_bg/orgprice").text = "$ " + orgItem.realPrice.ToString("0.00");
        TransformUtil.FindComponent <Text>(transform, "bg/img_specialoffer/price_bg/price/price").text = discountItem.realPrice.ToString("0.00");
        TransformUtil.FindComponent<UIAlignHelper>(transform, "bg/img_specialoffer/price_bg/price").Refresh();

        // Seconds of infinite life are converted to hours, for example 86400 gives 24.
        int t = Mathf.RoundToInt((float)(discountItem.infinityLife.Get() / 3600));

        TransformUtil.FindComponent<Text>(transform, "bg/img_specialoffer/life/hour").text = MultiLang.Get("#hh").Replace("$$", t.ToString());

        var offText = TransformUtil.FindComponent<Text>(transform, "bg/img_specialoffer/off_bg/%");
        var off = TransformUtil.FindComponent<Text>(transform, "bg/img_specialoffer/off_bg/off");        

        // For French and Chinese the "off" label and the percent text exchange the same two
        // positions.
        if (MultiLang.Current == "french" || MultiLang.Current == "chinese")
        {
            off.GetComponent<RectTransform>().anchoredPosition = new Vector2(-16.6f, 36.7f);
            offText.GetComponent<RectTransform>().anchoredPosition = new Vector2(4.8f, -0.7f);
        }
        else
        {
            off.GetComponent<RectTransform>().anchoredPosition = new Vector2(4.8f, -0.7f);        
            offText.GetComponent<RectTransform>().anchoredPosition = new Vector2(-16.6f, 36.7f);
        }

        offText.text = discountItem.sale + "%";

        RefreshTime();

        var btnConfirmLTOffer = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnConfirm");

        // The id is stored on the button so OnClickedBuy can read back which item to buy.
        btnConfirmLTOffer.UserObject = (string)discountItem.itemId;
        btnConfirmLTOffer.OnClicked = OnClickedBuy;

        SoundManager.Instance.PlayEffect("episode_intro", -1);
    }

    /// <summary>
    /// The button is disabled and the waiting UI shown until the purchase callback returns.
    /// </summary>
    void OnClickedBuy (ButtonHelper btn, Vector2 p)
    {
        if (_buying)
            return;
        
        _buying = true;
        btn.interactable = false;

        WaitingUI.Instance.Show();

        IAPHelper.Instance.Buy(Common.Where + "/LimitedTimeOffer", (string)btn.UserObject, (IAPHelperResult result) =>
                               {
            WaitingUI.Instance.Hide();

            // The waiting UI is hidden first; if the popup was destroyed meanwhile, no state or
            // button is touched.
            if (IsDead == true)
                return;

            _buying = false;

            // On success, accounts other than the test account lose the saved offer and its end
            // time, and RemovedLimitedTimeOffer is raised; the popup closes in both cases.
            if (result.error == 0)
            {
                // TEST CODE
                if (FBHelper.Instance.IsLoggedIn() && FBHelper.Instance.FBID == "100000000000001")
                {
                }
                else
                {
                    SaveHelper.Instance.Remove("ltoffer", true);
                    SaveHelper.Instance.Remove("ltoffert", true);
                    
                    EventManager.TriggerEvent(EventName.RemovedLimitedTimeOffer, null);
                }
                
                Close(true);
            }
            else
            {
                // _buying was already cleared, so re-enabling the button allows another attempt.
                btn.interactable = true;
            }
        }
        );
    }

    protected override void OnTransitionCompleted ()
    {
        base.OnTransitionCompleted ();
        
        if (animated == false)
            Animate();
    }

    /// <summary>
    /// The timeline runs as follows. At 0 s the offer animation and two sounds play. At 0.8 s the
    /// stamp fades in and shrinks from 5x to 1x, bumps to 1.2 and bounces back, and the close
    /// button appears. At 0.9 s the stamp sound plays. At 1.6 s the original price is struck,
    /// shrinks and drops, and the discounted price bounces in 0.4 s later.
    /// </summary>
    public void Animate ()
    {
        animated = true;
        
        var ani = TransformUtil.FindComponent<AniHelper>(transform, "bg/img_specialoffer/");
        ani.Play("img_specialoffer");
        
        SoundManager.Instance.PlayEffect(_soltelioSound[Util.Random(0, _soltelioSound.Length - 2)], -1, null);
        SoundManager.Instance.PlayEffect("item_combi", -1);                

        DOVirtual.DelayedCall(0.8f, () =>
                              {
            var offStamp = TransformUtil.FindComponent<Image>(transform, "bg/img_specialoffer/off_bg");
            
            offStamp.gameObject.SetActive(true);
            
            // Alpha is forced to 0 before fading to 1. Fading the Image does not affect its
            // children, so every direct child, each expected to have a Graphic, is faded
            // separately.
            var c = offStamp.color;
            
            c.a = 0;
            
            offStamp.color = c;
            
            offStamp.DOFade(1f, 0.3f);
            
            for (int i = 0; i < offStamp.transform.childCount; i ++)
            {
                var t = offStamp.transform.GetChild(i).GetComponent<Graphic>();
                
                c = t.color;
                
                c.a = 0;
                
                t.color = c;
                
                t.DOFade(1f, 0.3f);
            }
            
            DOVirtual.DelayedCall(0.1f, () =>
                                  {
                SoundManager.Instance.PlayEffect("ltoffer_stamp", -1);
            })
                .SetTarget(transform);
            
            // The stamp starts at five times its size so the 0.3 s InExpo scale looks like it
            // lands on the card.
            offStamp.transform.localScale = new Vector3(5, 5, 1);

            offStamp.transform.DOScale(Vector3.one, 0.3f)
                .SetEase(Ease.InExpo)
                    .OnComplete(() =>
                                {
                    offStamp.transform.DOScale(new Vector3(1.2f, 1.2f, 1), 0.1f)
                        .OnComplete(() =>
                                    {
                        offStamp.transform.DOScale(Vector3.one, 0.2f)
                            .SetEase(Ease.OutBounce);
                    }
                        );
                }
                
                    );

            (transform.Find("bg/btnClose")).gameObject.SetActive(true);
            
            DOVirtual.DelayedCall(0.8f, () =>
                                  {
                var orgPriceBg = TransformUtil.FindComponent<Image>(transform, "bg/img_specialoffer/price_bg/orgprice/Image");
                
                orgPriceBg.gameObject.SetActive(true);
                
                // Fills the strike image over the original price to 1 in 0.2 s.
                orgPriceBg.DOFillAmount(1f, 0.2f);
                
                SoundManager.Instance.PlayEffect("ltoffer_discount", -1);                                

                var orgPrice = TransformUtil.FindComponent<RectTransform>(transform, "bg/img_specialoffer/price_bg/orgprice");

                orgPrice.DOScale(0.5f, 0.2f);
                // The move starts after the 0.2 s shrink ends, so the original price shrinks first
                // and then slides to y -37.
                orgPrice.DOAnchorPosY(-37f, 0.3f).SetDelay(0.2f);

                var price = TransformUtil.FindComponent<RectTransform>(transform, "bg/img_specialoffer/price_bg/price");
                price.gameObject.SetActive(true);                    
                price.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBounce).SetDelay(0.4f);
                
            })
                .SetTarget(transform);
        })
            .SetTarget(transform);
    }

    /// <summary>
    /// The end time is read again on every call, so a changed saved value shows at the next
    /// refresh.
    /// </summary>
    void RefreshTime ()
    {
        long time = SaveHelper.Instance.GetLong("ltoffert");
        // The time left until the stored end ("ltoffert"), split as minutes:seconds, e.g. 125 s
        // shows "02:05"; minutes are not capped at 59.
        long diff = time - Util.NowUnixTimeStamp();

        long t = diff / 60;
        long m = diff % 60;
        
        TransformUtil.FindComponent<ImageText>(transform, "bg/timeleft/time").Text = t.ToString("D2") + ":" + m.ToString("D2");
    }

    /// <summary>
    /// With a 0.99 s threshold, a refresh happens on the first frame at least 0.99 s after the
    /// last, which is roughly once per second.
    /// </summary>
    void Update ()
    {
        if (Time.time - _lastRefreshTime >= 0.99f)
        {
            _lastRefreshTime = Time.time;
            RefreshTime();
        }
    }

    /// <summary>
    /// Clears Session.firstSpecialOffer before loading the "limitedTimeOffer" popup.
    /// </summary>
    public static BasePopup Load()
    {
        Session.Instance.firstSpecialOffer = null;
        return PopupManager.Instance.LoadPopup<LimitedTimeOffer>("limitedTimeOffer");
    }
}
