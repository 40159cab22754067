/*
 * Drives the three pre-level booster buttons for rocket, bomb and raygun. Each button stores its
 * item key in UserObject, and that key is used to read the player's item count, to open a purchase
 * popup when the count is zero, and to record selected items as session start items. InitButtons
 * finds and wires the buttons, so it has to run before the other public calls. The active state of
 * each button's "enabled" child records whether that booster is selected. Unlock effects go into a
 * shared list so that ResetUI can return any effect still showing to the pool.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class BoostersUI : MonoBehaviourEx
{
    protected ButtonHelper _btnRocket;
    protected ButtonHelper _btnBomb;
    protected ButtonHelper _btnRaygun;
    private int _level = 0;

    /// <summary>
    /// Holds the effects that UnlockButton spawned and that are still showing. Each one is removed
    /// and released after one second, or earlier by ResetUI.
    /// </summary>
    private List<Transform> _unlockEffects = new List<Transform>();

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        _btnRocket = null;
        _btnBomb = null;
        _btnRaygun = null;

        _unlockEffects = null;
    }
    
    public void ResetUI()
    {
        // Effects are released to the pool before the list is cleared, so none stays spawned. The
        // listener keeps the count badges in step with later user info changes.
        OnStarted(() =>
        {
            for (var i = 0; i < _unlockEffects.Count; i++)
            {
                UIEffectPool.Instance.ReleaseItem(_unlockEffects[i]);
            }
            _unlockEffects.Clear();
            
            EventManager.AddListener(EventName.ChangedUserInfo, OnChangedUserInfo, this);
        });
    }
    
    private void OnChangedUserInfo(object p)
    {
        UpdateCounts();
    }
    
    protected override void Started()
    {
        base.Started();
        
        Init();
    }

    private void Init()
    {
        // The rocket field is checked so the lookups happen only once, whether Init is reached
        // from Started or from InitButtons. UserObject holds the item key that counts, purchases
        // and start items depend on.
        if (_btnRocket == null)
        {
            _btnRocket = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnRocket");
            _btnRocket.UserObject = "startitem_rocket";
            _btnBomb = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnBomb");
            _btnBomb.UserObject = "startitem_bomb";
            _btnRaygun = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnRaygun");
            _btnRaygun.UserObject = "startitem_raygun";
        }
    }

    public void InitButtons(int level)
    {
        this.Init();
        
        this._level = level;
        
        this.InitButton(this._btnRocket);
        this.InitButton(this._btnBomb);
        this.InitButton(this._btnRaygun);
    }
    
    public void UnlockButtons()
    {
        this.UnlockButton(this._btnRocket, 0.1f);
        this.UnlockButton(this._btnBomb, 0.5f);
        this.UnlockButton(this._btnRaygun, 0.9f);
    }
    
    public void CheckStartItems()
    {
        this.CheckStartItem(this._btnRocket);
        this.CheckStartItem(this._btnBomb);
        this.CheckStartItem(this._btnRaygun);
    }
    
    public void UpdateCounts()
    {
        this.UpdateCount(this._btnBomb);
        this.UpdateCount(this._btnRaygun);
        this.UpdateCount(this._btnRocket);
    }

    private void UpdateCount(ButtonHelper btn)
    {
        var count = UserInfo.Instance.GetItemCount(btn.UserObject.ToString());
        var txtCount = TransformUtil.FindComponent<Text>(btn.transform, "bg_ea/num");
        var object_plus = btn.transform.Find("bg_ea/+");
        // The "+" marker shows only at zero and the number shows only when the count is positive.
        // For example, a count of 3 hides "+" and displays "3".
        object_plus.gameObject.SetActive(count == 0);
        txtCount.gameObject.SetActive(count > 0);
        txtCount.text = count.ToString();
    }

    private void InitButton(ButtonHelper btn)
    {
        btn.OnClicked = OnClickedItem;
        
        btn.transform.Find("bg_ea").gameObject.SetActive(false);
        btn.transform.Find("enabled").gameObject.SetActive(false);
        btn.transform.Find("checked").gameObject.SetActive(false);
        
        btn.transform.Find("btn_lock").gameObject.SetActive(true);
        
        // Levels up to 5 stay locked. Level 6 opens only once the saved "unlock_boosters" flag is
        // set. Level 7 and above open immediately with the count badge showing.
        if (_level <= 5)
        {
            btn.interactable = false;
        }
        else if (_level == 6 && !SaveHelper.Instance.GetBool("unlock_boosters"))
        {
            btn.interactable = false;
        }
        else
        {
            btn.interactable = true;
            
            btn.transform.Find("bg_ea").gameObject.SetActive(true);
            
            btn.transform.Find("btn_lock").gameObject.SetActive(false);
        }

        UpdateCount(btn);
    }
    
    private void OnClickedItem(ButtonHelper btn, Vector2 p)
    {
        var count = UserInfo.Instance.GetItemCount(btn.UserObject.ToString());
        if (count == 0)
        {
            var popup = PopupManager.Instance.LoadPopup<BuyItemPopup>("buyItem");
            popup.SetItem(btn.UserObject.ToString());
            // If a purchase raised the count above zero, the click is replayed so the item becomes
            // selected. If the count is still zero, nothing more happens.
            popup.OnClosed = delegate
            {
                if (UserInfo.Instance.GetItemCount(btn.UserObject.ToString()) > 0)
                {
                    this.OnClickedItem(btn, p);
                }
            };
            return;
        }

        var flag = btn.transform.Find("enabled");
        // The "enabled" child is the selection flag. Flipping it swaps the count badge for the
        // check mark, and the sound plays only when selecting.
        var isSelected = flag.gameObject.activeSelf;
        isSelected = !isSelected;
        flag.gameObject.SetActive(isSelected);
        
        btn.transform.Find("bg_ea").gameObject.SetActive(!isSelected);
        btn.transform.Find("checked").gameObject.SetActive(isSelected);

        if (isSelected)
        {
            SoundManager.Instance.PlayEffect("item_equip", 31);
        }
    }

    private void UnlockButton(ButtonHelper btn, float delay)
    {
        // The effect appears after the delay, and the lock hides 0.2 seconds later. That gives the
        // rocket 0.3 seconds, the bomb 0.7 seconds and the raygun 1.1 seconds, which staggers the
        // three buttons.
        DOVirtual.DelayedCall(delay, delegate
        {
            var btnLockEffect = UIEffectPool.Instance.GetItem<Transform>("btn_lock_effect", btn.transform.localPosition, this.transform);
            _unlockEffects.Add(btnLockEffect);
            SoundManager.Instance.PlayEffect("open_box");
                
            DOVirtual.DelayedCall(1, () =>
            {
                _unlockEffects.Remove(btnLockEffect);
                UIEffectPool.Instance.ReleaseItem(btnLockEffect);
            }, false).SetTarget(this.transform);
        }, false).SetTarget(transform);
        
        DOVirtual.DelayedCall(0.2f + delay, delegate
        {
            btn.transform.Find("btn_lock").gameObject.SetActive(false);
            btn.transform.Find("bg_ea").gameObject.SetActive(true);
            
            btn.interactable = true;
        }, false).SetTarget(transform);
    }

    private void CheckStartItem(ButtonHelper btn)
    {
        // Only selected buttons are logged and added to the session's start items, using the same
        // key that counts and purchases use.
        if (btn.transform.Find("enabled").gameObject.activeSelf)
        {
            LOGReporter.UseItem(this._level, btn.UserObject.ToString());
            Session.Instance.startItems.Add(btn.UserObject.ToString());
        }
    }
}
