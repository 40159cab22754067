/*
 * Shows a completed in-app purchase and delivers it. Init stores the purchase result, marks the
 * user as paid, and clears a saved limited-time VIP offer when that offer was bought. Once the
 * popup has started, it shows the product's icon, infinite-life hours and coin amount. Confirming
 * sends the purchase to the server; on success it confirms the transaction, throws life and coin
 * effects, signals a user-info update after 1 s and closes, and on failure it lets the user retry.
 * Escape also confirms while this popup is the last one shown.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;

public class OrderPopup : BasePopup
{
    /// <summary>
    /// Stored by Init and used by the confirm path for the server request and transaction
    /// confirmation.
    /// </summary>
    IAPHelperResult _iapResult;
    /// <summary>
    /// Blocks repeated confirms while the server request is pending; reset on failure.
    /// </summary>
    bool _collected = false;

    protected override void Started ()
    {
        base.Started ();

        var btnConfirm = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        btnConfirm.OnClicked = OnClickedConfirm;

		// Rotates itembg1 a full turn every 36 s, linearly and without end.
		transform.Find("itembg1").DORotate(new Vector3(0,0,360), 36, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).SetLoops(-1);
    }

    public void Init (IAPHelperResult result)
    {
        _iapResult = result;
        // Exactly two product ids count as VIP: the VIP product and its discounted form.
        bool vipProduct = result.productId == "com.qualenor.logalaxy.vip1" || result.productId == "com.qualenor.logalaxy.vip1.off70";

        UserInfo.Instance.PaidUser = 1;
        
        // The saved offer is cleared only when all three hold: a VIP product was bought, a
        // limited-time offer is active in the session, and the saved offer id is the discounted
        // VIP id.
        if (vipProduct && Session.Instance.limitedTimeOffer && SaveHelper.Instance.GetString("ltoffer") == "com.qualenor.logalaxy.vip1.off70")
        {
            SaveHelper.Instance.Remove("ltoffer", true);
            SaveHelper.Instance.Remove("ltoffert", true);
            
            EventManager.TriggerEvent(EventName.RemovedLimitedTimeOffer, null);
        }

        OnStarted(() =>
        {
            IAPItem item = IAPConfig.Instance.GetItem(result.productId);
            Transform icon = transform.Find("icon");

            for (int i = 0; i < icon.childCount; i ++)
            {
                Transform child = icon.GetChild(i);

                string id = result.productId;

                // A discounted id is mapped to its original so that the icon child named after the
                // original product is shown.
                if (IAPConfig.Instance.Origianls.ContainsKey(id) == true)
                    id = IAPConfig.Instance.Origianls[id];
                
                // Only the first child whose name matches is activated; break stops the search.
                if (icon.GetChild(i).name == id)
                {
                    child.gameObject.SetActive(true);
                    
                    if (child.Find("extraLife") != null && item.infinityLife.Get() > 0)
                    {
                        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(child, "extraLife/txt");
						txt.OnStarted(() =>
						{
							var t = Mathf.RoundToInt((float)(item.infinityLife.Get() / 3600));
							// Chinese, Japanese and Korean use the "#hh" string and other
							// languages use "#h"; for example 43200 s shows 12.
							if (MultiLang.Current == "chinese" || MultiLang.Current == "japanese" || MultiLang.Current == "korean")
							{
								txt.Text.text = MultiLang.Get("#hh").Replace("$$", t.ToString());
							}
							else
							{
								txt.Text.text = MultiLang.Get("#h").Replace("$$", t.ToString());							
							}
						});
                    }
                    break;
                }
            }
            
             // VIP purchases hide the coin count; other purchases show the item's coins.
             if (vipProduct)
                TransformUtil.FindComponent<ImageText>(transform, "cointxt").gameObject.SetActive(false);
            else
                TransformUtil.FindComponent<ImageText>(transform, "cointxt").CurrentNumber = item.coin.Get();

            SoundManager.Instance.PlayEffect("purchase", -1);
        });
    }

    void OnClickedConfirm (ButtonHelper btn, Vector2 p)
    {
        if (_collected == true)
            return;

        _collected = true;
        btn.interactable = false;

        // The resource display is paused during the request and resumed here only on failure.
        if (PopupManager.Instance.ResourceUI != null)
            PopupManager.Instance.ResourceUI.PauseUpdate();
        
        ReqManager.Instance.BuyIAPItem(_iapResult, _ => {
            if (JsonUtil.GetInt(_, "errorCode", 0) == 0)
            {
                IAPHelper.Instance.ConfirmTransaction(_iapResult);

                // World position of the confirm button, where the thrown effects start.
                Vector3 start = btn.transform.parent.TransformPoint(btn.transform.localPosition);

                IAPItem item = IAPConfig.Instance.GetItem(_iapResult.productId);
                float delay = 0;
                
                // aniamtion for coin or life
                if (item.infinityLife != null && item.infinityLife.Get() > 0)
                {
                    // Infinite life takes precedence and throws one icon; otherwise a life item
                    // throws five icons 0.1 s apart.
                    for (int i = 0; i < 1; i ++)
                    {
                        PopupManager.Instance.ThrowInfinityLife(start, 1f, null, delay);
                        delay += 0.1f;
                    }
                }
                else if (item.life != null && item.life.Get() > 0)
                {
                    for (int i = 0; i < 5; i ++)
                    {
                        PopupManager.Instance.ThrowLife(start, 1f, null, delay);
                        delay += 0.1f;
                    }
                }

                // The delay is reset so coin throws start at the same time as life throws.
                delay = 0;
                
                if (item.coin != null && item.coin.Get() > 0)
                {
                    // The number of coins thrown grows with the amount: above 50000 gives 20,
                    // above 20000 gives 15, above 5000 gives 10, otherwise 5. For example, 30000
                    // coins throw 15, the last at 1.4 s.
                    int cnt = 5;
                    
                    if (item.coin.Get() > 50000)
                        cnt = 20;
                    else if (item.coin.Get() > 20000)
                        cnt = 15;
                    else if (item.coin.Get() > 5000)
                        cnt = 10;

                    for (int i = 0; i < cnt; i ++)
                    {
                        PopupManager.Instance.ThrowCoin(start, 1f, null, delay);
                        
                        delay += 0.1f;
                    }
                }

                // The delayed call has no target set, so it runs 1 s later even though the popup
                // closes immediately.
                DOVirtual.DelayedCall(1f, () =>
                {
                    UserInfoManager.Instance.ForceSendData = true;
                    EventManager.TriggerEvent(EventName.ChangedUserInfo);
                })
                    ;

                Close(true);
            }
            else
            {
                if (PopupManager.Instance.ResourceUI != null)
                    PopupManager.Instance.ResourceUI.ResumeUpdate();

                _collected = false;
                btn.interactable = true;
            }
        });        
    }

    void Update ()
    {
        // Escape confirms only when this popup is PopupManager's last popup and nothing was
        // collected yet. The real confirm button is passed so the same path disables it.
        if (Input.GetKeyDown(KeyCode.Escape) == true && PopupManager.Instance.GetLastPopup() == this)
        {
            if (_collected == false)
                OnClickedConfirm(TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm"), Vector3.zero);
        }
    }
}
