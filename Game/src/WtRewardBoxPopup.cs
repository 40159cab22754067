/*
 * Plays the weekly-tournament reward box. Load creates the popup and calls Init, which after start
 * drops a rank-specific box animation into view, rebuilds one reward slot per gift from a
 * template, and collects the reward through WeeklyTourManager. The box animation's first event
 * pops the slots in one after another and then shows the confirm button. Collecting throws
 * infinite-life, life and coin effects from the button, raises change events after a second and
 * closes the popup. Escape does the same when this is the top popup and the button is showing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

public class WtRewardBoxPopup : BasePopup
{
    AniHelper _ani;
    ButtonHelper _btn;
    List<RectTransform> _rewardItems = new List<RectTransform>();
    WeeklyTourManager.RewardInfo _info;
    /// <summary>
    /// Life count captured in Init before CollectReward runs; OnClickedCollect uses it to split
    /// thrown lives between the life counter and the inbox.
    /// </summary>
    int currentLives;
    /// <summary>
    /// The hidden slot under canvas/reward; it survives each rebuild and becomes the slot for the
    /// first sorted key.
    /// </summary>
    RectTransform _template;

    /// <summary>
    /// Builds a new list from the IconMap keys on every access.
    /// </summary>
    public static List<string> Availables { get { return new List<string>(GiftPopup.IconMap.Keys); } }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        _btn = null;
        _ani = null;
        _rewardItems = null;
    }

    protected override void Started()
    {
        base.Started();

        _btn = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnConfirm");
        _btn.OnClicked = OnClickedCollect;

        _template = TransformUtil.FindComponent<RectTransform>(this.transform, "canvas/reward");
        _template.gameObject.SetActive(false);
    }

    static public WtRewardBoxPopup Load(WeeklyTourManager.RewardInfo rewards)
    {
        WtRewardBoxPopup popup = PopupManager.Instance.LoadPopup<WtRewardBoxPopup>("wtRewardBox");
        popup.Init(rewards);

        return popup;
    }

    private class IconInfo
    {
        public string sprite;
        public float scale;
    }

    /// <summary>
    /// Fills one slot. For infinite life, an "unlimited" overlay is added and the amount is read as
    /// seconds and shown as hours floored to one decimal, so 5400 gives 1.5. Other items show "x"
    /// plus the count and remove an overlay left from an earlier fill. Ids missing from IconMap
    /// hide the icon.
    /// </summary>
    void SetReward(RectTransform reward, string itemid, long ea)
    {
        Image icon = TransformUtil.FindComponent<Image>(reward, "icon");
        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(reward, "txt");
        ImageText txtCnt = TransformUtil.FindComponent<ImageText>(reward, "count");

        if(itemid == "infinitylife")
        {
            icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            Image unlimited = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", icon.transform);
            unlimited.name = "unlimited";
            unlimited.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_infinity_big");
            unlimited.SetNativeSize();
            unlimited.rectTransform.anchoredPosition = new Vector2(0.0f, -3.0f);

            txt.gameObject.SetActive(true);
            txtCnt.gameObject.SetActive(false);
            // Deferred to the helper's OnStarted so its Text is set after the helper itself has
            // started.
            txt.OnStarted(() => {
                float hour = Mathf.Floor((((float)ea / (60.0f * 60.0f)) * 10.0f)) / 10.0f;
                txt.Text.text = MultiLang.Get("#hh").Replace("$$", hour.ToString());
            });
        }
        else
        {
            txt.gameObject.SetActive(false);
            txtCnt.gameObject.SetActive(true);

            if (GiftPopup.IconMap.ContainsKey(itemid))
            {
                icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
                Transform unlimited = icon.transform.Find("unlimited");
                if (unlimited != null)
                {
                    TransformUtil.Destroy(unlimited);
                }
            }
            else
            {
                icon.gameObject.SetActive(false);
            }
            txtCnt.Text = "x" + ea;
        }

        // An active icon here means the id was already looked up in IconMap above; IconMap's scale
        // is reduced to 60%.
        if (icon.gameObject.activeSelf)
        {
            icon.SetNativeSize();
            float scale = GiftPopup.IconMap[itemid].scale * 0.6f;
            icon.transform.localScale = new Vector3(scale, scale, 1.0f);
        }
    }

    public void Init(WeeklyTourManager.RewardInfo info)
    {
        _info = info;
        // Gifts are read now; everything else waits for OnStarted, when _btn and _template exist.
        Dictionary<string, CryptInt> gifts = _info.reward.gifts;

        OnStarted(() =>
        {
            _btn.gameObject.SetActive(false);
            _btn.SetAutoDisable();

            string path;
            // Ranks 1 to 3 get their own box prefab; any other rank, including 0 or negative, uses
            // dt_reward_4.
            if (info.rank >= 1 && info.rank < 4)
            {
                path = "prefabs/dailytournament/dt_reward_" + info.rank;
            }
            else
            {
                path = "prefabs/dailytournament/dt_reward_4";
            }

            _ani = Common.Instance.InstantiateResource<AniHelper>(path, transform);
            _ani.gameObject.SetActive(true);

            // Places the box 2 units above the top centre of the screen in world space, then drops
            // it to y = -1 over 0.5 s with a bounce.
            Vector3 point = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height));
            point.y += 2.0f;
            _ani.transform.position = point;
            _ani.transform.DOMoveY(-1.0f, 0.5f).SetEase(Ease.OutBounce);
            _ani.OnStarted(() =>
            {
                _ani.AnimationListener.SetListener((AnimationEvent e) =>
                {
                    // The listener is cleared on the first animation event so ShowReward runs only
                    // once.
                    _ani.AnimationListener.ClearListener();
                    ShowReward();
                });
            });

            SoundManager.Instance.PlayEffect("drop_box");

            Transform canvas = transform.Find("canvas");
            // Removes every canvas child except the template, clearing slots from any earlier
            // showing.
            for (int i = canvas.childCount - 1; i >= 0; i--)
            {
                if (canvas.GetChild(i).GetComponent<RectTransform>() == _template)
                {
                    continue;
                }

                TransformUtil.Destroy(canvas.GetChild(i));
            }

            _rewardItems.Clear();
            RectTransform item1 = _template;
            RectTransform reward;
            // Centres slots spaced 200 apart. For 3 gifts, x starts at -(180 + 80) + 60 = -200,
            // giving -200, 0 and 200; one gift sits at 0.
            float pos = -(gifts.Count * 60 + (gifts.Count - 1) * 40) + 60;
            float y = 210.0f;
            List<string> sortedKeys = _info.reward.getSortedKeys();
            // Walks the sorted keys from last to first, cloning the template for every index but
            // 0, which fills the template itself. The last key therefore lands leftmost, and
            // _rewardItems ends up in left-to-right order.
            for (int i = gifts.Count - 1; i >= 0; i--)
            {
                if (i != 0)
                {
                    reward = GameObject.Instantiate(item1, canvas);
                }
                else
                {
                    reward = item1;
                }

                reward.gameObject.SetActive(true);
                // Expects getSortedKeys to hold gifts' keys, at least gifts.Count of them.
                SetReward(reward, sortedKeys[i], gifts[sortedKeys[i]].Get());
                reward.anchoredPosition = new Vector2(pos, y);
                // Each slot is hidden again after filling and stays hidden until ShowRewardItem
                // reveals it.
                reward.gameObject.SetActive(false);

                _rewardItems.Add(reward);
                pos += 200.0f;
            }
            
            currentLives = UserInfo.Instance.Life;

            if (PopupManager.Instance.ResourceUI != null)
                PopupManager.Instance.ResourceUI.PauseUpdate();

            WeeklyTourManager.CollectReward(info);
        });
    }

    /// <summary>
    /// Each slot flies from (0, 50) to its layout position while scaling up from zero, staggered by
    /// 0.06 s per index. A pooled effect plays for 0.7 s once it finishes, then its scale is reset
    /// and it is returned to the pool.
    /// </summary>
    void ShowRewardItem(RectTransform rect, int i)
    {
        rect.gameObject.SetActive(true);
        Vector2 anchoredPosition = rect.anchoredPosition;
        rect.anchoredPosition = new Vector2(0.0f, 50.0f);
        rect.DOAnchorPos(anchoredPosition, 0.3f).SetDelay(i * 0.06f).SetEase(Ease.Linear);

        Vector3 scale = rect.localScale;
        rect.localScale = new Vector3(0.0f, 0.0f, 1.0f);
        rect.DOScale(scale, 0.3f).SetDelay(i * 0.06f).OnComplete(() =>
        {
            Transform fx = UIEffectPool.Instance.GetItem<Transform>("effect_openitem", rect);
            fx.position = rect.position;
            fx.localScale = new Vector3(1.2f, 1.2f, 1.0f);
            DOVirtual.DelayedCall(0.7f, () =>
            {
                fx.localScale = Vector3.one;
                UIEffectPool.Instance.ReleaseItem(fx);
            }).SetTarget(transform);
        });

        rect.DOPunchScale(new Vector3(0.2f, 0.2f, 0.0f), 0.2f, 10, 1.0f).SetDelay(0.3f + i * 0.06f);
    }

    void ShowReward()
    {
        SoundManager.Instance.PlayEffect("open_box");

        for (int i = 0; i < _rewardItems.Count; ++i)
        {
            ShowRewardItem(_rewardItems[i], i);
        }

        // Waits past the last stagger: with 3 slots the button appears after 0.18 + 0.8 = 0.98 s.
        DOVirtual.DelayedCall(_rewardItems.Count * 0.06f + .8f, () =>
        {
            _btn.gameObject.SetActive(true);
            _btn.transform.DOPunchScale(new Vector3(0.2f, 0.2f, 0.0f), 0.4f, 10, 1.0f);
        }).SetTarget(transform);
    }

    void OnClickedCollect(ButtonHelper btn, Vector2 p)
    {
        // With no reward it just closes.
        if(_info.reward == null)
        {
            Close();
            return;
        }
        Vector3 btnPos = _btn.transform.parent.TransformPoint(_btn.transform.localPosition);
        float delay = 0.0f;
        bool inboxUpdate = false;
        Dictionary<string, CryptInt> gifts = _info.reward.gifts;
        // Infinite life takes precedence, so the life branch is skipped whenever infinitylife is
        // positive.
        if (gifts.ContainsKey("infinitylife") && gifts["infinitylife"].Get() > 0)
        {
            PopupManager.Instance.ThrowInfinityLife(btnPos, 1.0f, null, 0.0f);
        }
        else if (gifts.ContainsKey("life") && gifts["life"].Get() > 0) 
        {
            // Only room up to MaxLife goes to the counter, and the rest goes to the inbox, 0.1 s
            // apart. For example, with MaxLife 5, 3 current lives and 4 gifted, 2 go to the
            // counter and 2 to the inbox.
            int left = UserInfo.MaxLife - currentLives;
            for (int i = 0; i < gifts["life"].Get(); ++i)
            {
                if (i < left)
                {
                    PopupManager.Instance.ThrowLife(btnPos, 1.0f, null, delay);
                }
                else
                {
                    inboxUpdate = true;
                    PopupManager.Instance.ThrowLifeToInbox(btnPos, 1.0f, null, delay);
                }
                delay += 0.1f;
            }
        }

        delay = 0.0f;
        if (gifts.ContainsKey("coin") && gifts["coin"].Get() > 0)
        {
            // The number of coin effects, not the amount: 5, or 7 from 2000 coins, or 10 from
            // 5000.
            int n = 5;
            if (gifts["coin"].Get() >= 2000)
                n = 7;
            if (gifts["coin"].Get() >= 5000)
                n = 10;
            for (int i = 0; i < n; i++)
            {
                PopupManager.Instance.ThrowCoin(btnPos, 1.0f, null, delay);
                delay += 0.1f;
            }
        }

        _btn.gameObject.gameObject.SetActive(false);

        // Targets PopupManager.Instance rather than this popup, so the events still fire a second
        // after the popup closes; ChangedMessages is raised only when lives went to the inbox.
        DOVirtual.DelayedCall(1f, () =>
        {
            EventManager.TriggerEvent(EventName.ChangedUserInfo);
            if (inboxUpdate)
            {
                EventManager.TriggerEvent(EventName.ChangedMessages);
            }
        }, PopupManager.Instance);

        Close();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            BasePopup popup = PopupManager.Instance.GetLastPopup();
            if(popup != this)
            {
                return;
            }

            // Escape acts only when the confirm button is showing, after the reveal.
            if(_btn != null && _btn.gameObject.activeSelf)
            {
                OnClickedCollect(null, Vector2.zero);
                return;
            }
        }
    }
}
