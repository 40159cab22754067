/*
 * Sells the discounted VIP product. Started scales the popup to the screen, shows the original
 * price, the discounted price from IAPConfig and a 70% badge, then wires the buy button.
 * OnClickedBuy runs one purchase at a time. On success it sets Bought and closes without a
 * transition; on failure it re-enables the buy buttons.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VIPOfferOff70Popup : BasePopup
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
        // Scale drops by 0.1 on a 3:4 screen and by 0.07 when a banner shows, so both together
        // give 0.83. These and the margin change are set before base.Started runs.
        Vector3 zoom = Vector3.one;
        if (Util.IsRatio34())
        {
            zoom -= new Vector3(0.1f, 0.1f);
        }
        ExtraMarginY -= 15;
        if (Common.ShowedBanner)
        {
            zoom -= new Vector3(0.07f, 0.07f);
        }
        transform.localScale = zoom;
        _iapId = "com.qualenor.logalaxy.vip1.off70";
        transform.Find("bg/btnBuy/orgPrice").gameObject.SetActive(true);
        TransformUtil.FindComponent<UnityEngine.UI.Text>(transform, "bg/btnBuy/txt").text = "$ " + IAPConfig.Instance.GetItem(_iapId).realPrice;
        transform.Find("bg/off_bg").gameObject.SetActive(true);
        TransformUtil.FindComponent<UnityEngine.UI.Text>(transform, "bg/off_bg/%").text = "70%";
        base.Started();
        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnBuy");
        btn.OnClicked = OnClickedBuy;
        _buyButtons.Add(btn);
    }

    private void OnClickedBuy(ButtonHelper btn, Vector2 p)
    {
        // _buying blocks a second purchase while one is pending; both it and the buttons are reset
        // in the store callback.
        if (_buying) {
            return;
        }
        _buying = true;
        for (int i = 0; i < _buyButtons.Count; ++i) {
            _buyButtons[i].interactable = false;
        }
        WaitingUI.Instance.Show();
        IAPHelper.Instance.Buy("lobby", ("com.qualenor.logalaxy.vip1.off70").ToString(), delegate (IAPHelperResult result)
        {
            WaitingUI.Instance.Hide();
            _buying = false;
            if (result.error == 0)
            {
                Bought = true;
                // The callback can arrive after the popup is gone, and OnDestroy nulls
                // _buyButtons, so both branches check IsDead first.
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
