/*
 * Offers a fixed VIP gift of 2000 coins. Confirming, or pressing Escape, sends a collect request
 * and closes the popup at once. When the server replies, a coin animation plays from the button
 * and then a user-info-changed event fires.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VIPGiftPopup : BasePopup
{
    /// <summary>
    /// Built once in the static constructor and shared by every instance.
    /// </summary>
    private static GiftInfo giftInfo;

    static VIPGiftPopup()
    {
        VIPGiftPopup.giftInfo = new GiftInfo().Add("coin", 2000);
    }

    protected override void Started()
    {
        base.Started();
        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        btn.OnClicked = OnClickedConfirm;
        btn.SetAutoDisable(1, false);
        // Spins the glow 360 degrees every 36 seconds, looping forever at a constant speed.
        transform.Find("itembg1").DORotate(new Vector3(0, 0, 360), 6 * 6, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
        SoundManager.Instance.PlayEffect("dailybonus_enter");
    }

    private void OnClickedConfirm(ButtonHelper btn, Vector2 p)
    {
        // World position of the button, used as the start point of the flying coins.
        Vector3 from = btn.transform.parent.TransformPoint(btn.transform.localPosition);
        if (PopupManager.Instance.ResourceUI != null) {
            PopupManager.Instance.ResourceUI.PauseUpdate();
        }
        ReqManager.Instance.CollectGift(giftInfo, (System.Collections.IDictionary ret) => {
            // Eight coins are thrown 0.1 s apart, with delays from 0 to 0.7 s. ChangedUserInfo
            // fires 1 s after the server reply.
            float delay = 0;
            for (int i = 0; i < 8; ++i)
            {
                PopupManager.Instance.ThrowCoin(from, 1, null, delay);
                delay += 0.1f;
            }
            DOVirtual.DelayedCall(1, () =>
            {
                EventManager.TriggerEvent(EventName.ChangedUserInfo);
            }, false);
        });
        Close();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (PopupManager.Instance.GetLastPopup() == this) {
                if (Closable)
                {
                    OnClickedConfirm(TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm"), Vector2.zero);
                } 
            }
        }
    }
}
