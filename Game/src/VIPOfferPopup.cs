/*
 * Runs the same purchase flow as the discounted offer, but for the regular VIP product. It also
 * shows an extra ad notice to players targeted by interstitial or banner ads.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VIPOfferPopup : BasePopup
{
    public bool Bought;
    private string _iapId = "com.qualenor.logalaxy.vip1";

    public bool _buying;
    private List<ButtonHelper> _buyButtons = new List<ButtonHelper>();

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _buyButtons = null;
    }

    protected override void Started()
    {
        // Scale drops by 0.1 on 3:4 screens, 0.05 for ad targets and 0.07 with a banner, so all
        // three together give 0.78. For ad targets the margin nets +10 (−15, then +25).
        Vector3 zoom = Vector3.one;
        if (Util.IsRatio34())
        {
            zoom -= new Vector3(0.1f, 0.1f);
        }
        ExtraMarginY -= 15;
        if (Session.IsInterstitialTarget() || Session.IsBannerTarget())
        {
            zoom -= new Vector3(0.05f, 0.05f);
            transform.Find("ad_desc").gameObject.SetActive(true);
            this.ExtraMarginY += 25;
        }
        if (Common.ShowedBanner)
        {
            zoom -= new Vector3(0.07f, 0.07f);
        }
        transform.localScale = zoom;
        base.Started();
        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnBuy");
        btn.OnClicked = OnClickedBuy;
        _buyButtons.Add(btn);
    }

    private void OnClickedBuy(ButtonHelper btn, Vector2 p)
    {
        // Guards against overlapping purchases; the buttons stay disabled until the store callback
        // runs.
        if (_buying) {
            return;
        }
        _buying = true;
        for (int i = 0; i < _buyButtons.Count; ++i) {
            _buyButtons[i].interactable = false;
        }
        WaitingUI.Instance.Show();
        IAPHelper.Instance.Buy("lobby", ("com.qualenor.logalaxy.vip1").ToString(), delegate (IAPHelperResult result)
        {
            WaitingUI.Instance.Hide();
            _buying = false;
            if (result.error == 0)
            {
                Bought = true;
                // Skipped once IsDead is set, since OnDestroy clears _buyButtons.
                if (!IsDead) {
                    this.CloseTransition = Transition.None;
                    this.Close();
                }
            }
            else
            {
                if (!IsDead) {
                    for (int i = 0; i < _buyButtons.Count; ++i)
                    {
                        _buyButtons[i].interactable = true;
                    }
                }
            }
        });
    }
}
