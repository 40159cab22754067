/*
 * Plays a treasure-box opening that reveals the rewards of a GiftInfo and then hands them to the
 * player. Load calls Init, which builds one reward view per gift from a template, snapshots the
 * current lives and sends CollectGift to the server at once. OnReuse drops the box from above the
 * screen and waits for its animation event to call ShowReward. ShowReward pops the items in one by
 * one and then shows the confirm button; its click, or the back key, throws life and coin icons
 * and closes the popup.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TreasureBoxPopup : BasePopup
{
    private AniHelper _ani;
    private ButtonHelper _btn;
    private GiftInfo _info;
    /// <summary>
    /// Reward views in the order they were built; Init fills the list, OnReuse clears it, and
    /// ShowReward staggers the views by index.
    /// </summary>
    private List<RectTransform> _rewardItems = new List<RectTransform>();
    /// <summary>
    /// Effects spawned for revealed items; each is removed when released after 0.7 s, and Init
    /// releases any that remain.
    /// </summary>
    private List<Transform> _effects = new List<Transform>();

    /// <summary>
    /// Builds a new list of the IconMap keys on every call.
    /// </summary>
    public static List<string> Availables
    {
        get
        {
            return new List<string>(GiftPopup.IconMap.Keys);
        }
    }

    /// <summary>
    /// Life count read just before CollectGift; OnClickedCollect uses it to split gifted lives
    /// between the life counter and the inbox.
    /// </summary>
    private int currentLives;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _btn = null;
        _ani = null;
        _rewardItems = null;
        _effects = null;
    }

    protected override void Started()
    {
        base.Started();

        _ani = TransformUtil.FindComponent<AniHelper>(transform, "treasurebox");
        _btn = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        _btn.OnClicked = OnClickedCollect;

        _template = TransformUtil.FindComponent<RectTransform>(transform, "canvas/reward");
        _template.gameObject.SetActive(false);
    }

    public override void OnReuse()
    {
        base.OnReuse();

        _rewardItems.Clear();

        OnStarted(delegate
        {
            _btn.gameObject.SetActive(false);
            _btn.SetAutoDisable(1, true);

            _ani.gameObject.SetActive(true);
            // The top centre of the screen is converted to world space and lifted by 2 units, so
            // the box starts off-screen and then bounces down to y = -1 over 0.5 s.
            Vector3 _pos = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width * 0.5f, Screen.height));
            _pos.y += 2f;
            _ani.transform.position = _pos;
            _ani.transform.DOMoveY(-1f, 0.5f).SetEase(Ease.OutBounce);
            _ani.OnStarted(delegate
            {
                // The listener clears itself on the first animation event, so ShowReward runs once
                // per drop.
                _ani.AnimationListener.SetListener(delegate (AnimationEvent e)
                {
                    _ani.AnimationListener.ClearListener();
                    ShowReward();
                });
            });

            SoundManager.Instance.PlayEffect("drop_box");
        });
    }

    public static TreasureBoxPopup Load(GiftInfo rewards)
    {
        TreasureBoxPopup popup = PopupManager.Instance.LoadPopup<TreasureBoxPopup>("treasurebox");
        popup.Init(rewards);
        return popup;
    }

    private void SetReward(RectTransform reward, string itemid, long ea, string boxPath = null)
    {
        Image icon = TransformUtil.FindComponent<Image>(reward, "icon");
        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(reward, "txt");
        ImageText cnt = TransformUtil.FindComponent<ImageText>(reward, "count");
        // Infinite life shows a duration label instead of a count, with ea taken as seconds: 7200
        // gives ea / 3600 = 2, which replaces "$$" in "#hh".
        if (itemid == "infinitylife")
        {
            icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            Image inf = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", icon.transform);
            inf.name = "unlimited";
            inf.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_infinity_big");
            inf.SetNativeSize();
            inf.rectTransform.anchoredPosition = new Vector2(0, -3);
            txt.gameObject.SetActive(true);
            cnt.gameObject.SetActive(false);
            txt.OnStarted(delegate
            {
                int iv = Mathf.RoundToInt(ea / 3600);
                txt.Text.text = MultiLang.Get("#hh").Replace("$$", iv.ToString());
            });
        }
        else
        {
            txt.gameObject.SetActive(false);
            cnt.gameObject.SetActive(true);
            if (GiftPopup.IconMap.ContainsKey(itemid))
            {
                icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
                // A reused view may still carry the "unlimited" overlay from an earlier
                // infinite-life reward, so it is removed here.
                Transform inf = icon.transform.Find("unlimited");
                if (inf != null)
                {
                    TransformUtil.Destroy(inf);
                }
            } else
            {
                // Item ids missing from IconMap hide the icon, and that also skips the scaling
                // below.
                icon.gameObject.SetActive(false);
            }
                cnt.Text = "x" + ea;
        }

        if (icon.gameObject.activeSelf)
        {
            icon.SetNativeSize();
            // Icons are drawn at 60% of their IconMap scale.
            float scale = GiftPopup.IconMap[itemid].scale * 0.6f;
            icon.transform.localScale = new Vector3(scale, scale, 1);
        }
    }

    public void Init(GiftInfo rewards)
    {
        _info = rewards;

        OnStarted(delegate
        {
            for (int i = 0; i < _effects.Count; ++i)
            {
                EffectPool.Instance.ReleaseItem(_effects[i]);
            }
            _effects.Clear();

            Transform canvas = transform.Find("canvas");
            // Every canvas child except the template is destroyed, which removes the clones made
            // by an earlier Init.
            for (int i = canvas.childCount - 1; i >= 0; --i)
            {
                if (canvas.GetChild(i).GetComponent<RectTransform>() != _template)
                    TransformUtil.Destroy(canvas.GetChild(i));
            }

            RectTransform reward = _template;
            int c = _info.gifts.Count;
            // Centres the row, with items 200 apart. For 3 gifts x starts at -(180 + 80) + 60 =
            // -200, giving -200, 0 and 200; for 1 gift it is 0.
            float x = -(c * 60 + (c - 1) * 40) + 60;
            float y = 210;
            List<string> keys = _info.getSortedKeys();
            // Keys run from last to first, and the template itself is used for index 0, so that
            // key lands rightmost. Each view is filled while active, then hidden until ShowReward.
            for (int i = _info.gifts.Count - 1; i >= 0; --i)
            {
                if (i != 0)
                {
                    reward = Instantiate(_template, canvas);
                }
                else
                {
                    reward = _template;
                }
                reward.gameObject.SetActive(true);
                SetReward(reward, keys[i], _info.gifts[keys[i]].Get());
                reward.anchoredPosition = new Vector2(x, y);
                reward.gameObject.SetActive(false);
                _rewardItems.Add(reward);

                x += 200;
            }

            currentLives = UserInfo.Instance.Life;

            // ResourceUI, if present, is paused before the collect request is sent.
            if (PopupManager.Instance.ResourceUI != null)
            {
                PopupManager.Instance.ResourceUI.PauseUpdate();
            }

            // The popup neither waits for nor reads the reply.
            ReqManager.Instance.CollectGift(_info, delegate (IDictionary ret)
            {
            });
        });
    }

    private void ShowRewardItem(RectTransform rect, int i)
    {
        rect.gameObject.SetActive(true);
        Vector2 tarPos = rect.anchoredPosition;
        rect.anchoredPosition = new Vector2(0, 50);
        // Each item moves from (0, 50) to its slot and grows from zero over 0.3 s, delayed by 0.06
        // s per index, so item 2 starts at 0.12 s. The burst effect lasts 0.7 s after the growth
        // ends.
        rect.DOAnchorPos(tarPos, 0.3f).SetDelay(i * 0.06f).SetEase(Ease.Linear);
        Vector3 orgScale = rect.localScale;
        rect.localScale = new Vector3(0, 0, 1);

        rect.DOScale(orgScale, 0.3f).SetDelay(i * 0.06f).OnComplete(delegate
        {
            var ef = UIEffectPool.Instance.GetItem<Transform>("effect_openitem", rect);
            ef.position = rect.position;
            ef.localScale = new Vector3(1.2f, 1.2f, 1f);
            _effects.Add(ef);
            DOVirtual.DelayedCall(0.7f, delegate
            {
                _effects.Remove(ef);

                ef.localScale = Vector3.one;
                UIEffectPool.Instance.ReleaseItem(ef);
            }).SetTarget(ef);
        });
        // The punch starts when the growth ends, at 0.3 s plus the same stagger.
        rect.DOPunchScale(new Vector3(0.2f, 0.2f), 0.2f, 10).SetDelay(0.3f + i * 0.06f);
    }

    private void ShowReward()
    {
        SoundManager.Instance.PlayEffect("open_box");
        for (int i = 0; i < _rewardItems.Count; ++i)
        {
            ShowRewardItem(_rewardItems[i], i);
        }

        // The button appears 0.8 s after the last stagger step; with 3 items that is 3 × 0.06 +
        // 0.8 = 0.98 s.
        DOVirtual.DelayedCall(_rewardItems.Count * 0.06f + 0.8f, delegate
        {
            _btn.gameObject.SetActive(true);
            _btn.transform.DOPunchScale(new Vector3(0.2f, 0.2f), 0.4f, 10);
        }).SetTarget(transform);
    }

    private RectTransform _template;

    private void OnClickedCollect(ButtonHelper btn, Vector2 p)
    {
        // Without a GiftInfo the popup just closes.
        if (_info == null)
        {
            Close();
            return;
        }

        // The button's world position is the origin for every thrown icon.
        Vector3 pos = _btn.transform.parent.TransformPoint(_btn.transform.localPosition);
        float delay = 0;

        bool inboxUpdate = false;

        if (_info.gifts.ContainsKey("infinitylife") && _info.gifts["infinitylife"].Get() > 0)
        {
            // Infinite life takes priority, and in that case no lives are thrown.
            PopupManager.Instance.ThrowInfinityLife(pos, 1, null, 0f);
        }
        else if (_info.gifts.ContainsKey("life") && _info.gifts["life"].Get() > 0)
        {
            // Lives fill the counter up to UserInfo.MaxLife, and the rest go to the inbox. For
            // example, with room for 2 and 3 lives gifted, two go to the counter and the third
            // goes to the inbox, each 0.1 s apart.
            int availableCount = UserInfo.MaxLife - currentLives;
            for (int i = 0; i < _info.gifts["life"].Get(); ++i)
            {
                if (i < availableCount)
                {
                    PopupManager.Instance.ThrowLife(pos, 1, null, delay);
                }
                else
                {
                    inboxUpdate = true;
                    PopupManager.Instance.ThrowLifeToInbox(pos, 1, null, delay);
                }
                delay += 0.1f;
            }
        }

        delay = 0;
        if (_info.gifts.ContainsKey("coin") && _info.gifts["coin"].Get() > 0)
        {
            // Five coin icons are thrown, whatever the coin amount.
            for (int i = 0; i < 5; ++i)
            {
                PopupManager.Instance.ThrowCoin(pos, 1, null, delay);
                delay += 0.1f;
            }
        }

        _btn.gameObject.gameObject.SetActive(false);
        // Targeted at PopupManager, so it still fires after this popup closes. After 1 s it raises
        // the user-info change, and also the message change when any life went to the inbox.
        DOVirtual.DelayedCall(1, delegate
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
        if (Input.GetKeyDown(KeyCode.Escape)) // Android's Back Key
        {
            // The back key acts only when this popup is on top and the confirm button is showing,
            // which is after the reveal.
            if (PopupManager.Instance.GetLastPopup() == this)
            {
                if (_btn != null && _btn.gameObject.activeSelf)
                {
                    OnClickedCollect(null, Vector2.zero);
                }
            }
        }
    }

    private class IconInfo
    {
        public string sprite;
        public float scale;
    }
}
