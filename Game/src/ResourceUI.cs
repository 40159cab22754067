/*
 * Drives the lives and coins display: it wires the life and coin buttons to open their shop
 * popups, keeps the life count, refill countdown and infinite-life timer current, and animates
 * number changes. Started looks up the widgets and calls Refresh; then Update re-runs RefreshLife
 * every 0.3 seconds unless PauseUpdate has set _paused. RefreshLife also decides, from saved
 * counters and ad availability, whether the free-coins button is visible. The Throw methods fly
 * heart or coin icons between a screen point and these widgets.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ResourceUI : MonoBehaviourEx
{
    public bool AlwaysShow;

    private Text _lifeDesc;
    private ImageText _timeDesc;
    private ImageText _coinDesc;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        _lifeDesc = null;
        _coinDesc = null;
        _timeDesc = null;
    }

    protected override void Started()
    {
        base.Started();

        _lifeDesc = TransformUtil.FindComponent<Text>(transform, "life/txtDesc");
        _timeDesc = TransformUtil.FindComponent<ImageText>(transform, "life/time");
        _coinDesc = TransformUtil.FindComponent<ImageText>(transform, "coin/txtDesc");

        // The same variable serves three optional lookups; each block runs only when its child
        // exists, but then assumes the parent life or coin button exists too.
        var plusBtn = TransformUtil.FindComponent<ButtonHelper>(transform, "life/btn+");
        if (plusBtn != null)
        {
            var b = TransformUtil.FindComponent<ButtonHelper>(transform, "life");
            b.Animation = false;
            b.OnClicked = OnClickedLife;
            plusBtn.OnClicked = OnClickedLife;
        }

        plusBtn = TransformUtil.FindComponent<ButtonHelper>(transform, "coin/btn+");
        if (plusBtn != null)
        {
            var b = TransformUtil.FindComponent<ButtonHelper>(transform, "coin");
            b.Animation = false;
            b.OnClicked = OnClickedCoin;
            plusBtn.OnClicked = OnClickedCoin;
        }

        plusBtn = TransformUtil.FindComponent<ButtonHelper>(transform, "coin/getfree");
        if (plusBtn != null)
        {
            // The saved "ut" counter gates the free-coins button: below 3 it opens the coin shop
            // and bobs, otherwise it is hidden.
            if (SaveHelper.Instance.GetInt("ut", 0) < 3)
            {
                plusBtn.OnClicked = OnClickedCoin;

                var seq = DOTween.Sequence();

                // Moves the button down to y -46 over 1.5 s, back to -41 over 1.5 s, and repeats
                // without end (SetLoops(-1)).
                seq
                    .Append(plusBtn.RectTransform.DOAnchorPosY(-46f, 1.5f)
                        .SetEase(Ease.OutCirc))
                    .Append(plusBtn.RectTransform.DOAnchorPosY(-41f, 1.5f)
                        .SetEase(Ease.InCirc))
                    .SetLoops(-1);

                seq.Play();
            }
            else
            {
                plusBtn.gameObject.SetActive(false);
            }
        }

        Refresh();
    }

    public void ResetUI()
    {
        // Clears the pause first, otherwise Refresh would return without doing anything.
        _paused = false;

        Refresh();

        // A user-info change clears the pause and refreshes with number animations, so new life or
        // coin values count rather than jump.
        EventManager.AddListener(EventName.ChangedUserInfo, delegate (object p)
        {
            _paused = false;
            Refresh(true);
        }, this);

        EventManager.AddListener(EventName.ChangedLang, delegate (object p)
        {
        }, this);
    }

    public void SetEnabledButtons(bool v)
    {
        // The life and coin buttons are read without null checks and must exist; the plus buttons
        // are optional and the free-coins button is left untouched.
        TransformUtil.FindComponent<ButtonHelper>(transform, "life").interactable = v;
        TransformUtil.FindComponent<ButtonHelper>(transform, "coin").interactable = v;
        var plusBtn = TransformUtil.FindComponent<ButtonHelper>(transform, "life/btn+");
        if (plusBtn != null)
        {
            plusBtn.interactable = v;
        }
        plusBtn = TransformUtil.FindComponent<ButtonHelper>(transform, "coin/btn+");
        if (plusBtn != null)
        {
            plusBtn.interactable = v;
        }
    }

    private float _refreshTimer = 0;
    private bool _paused;

    private void Update()
    {
        if (!IsStarted || _paused)
            return;

        // Counts down by frame time and refreshes life at most once per 0.3 s; resetting to 0.3
        // rather than adding means a long frame causes no catch-up refreshes.
        _refreshTimer -= Time.deltaTime;
        if (_refreshTimer <= 0)
        {
            _refreshTimer = 0.3f;
            RefreshLife();
        }
    }

    public void PauseUpdate()
    {
        // Refresh runs before _paused is set, because Refresh returns immediately while paused.
        Refresh();
        _paused = true;
    }

    public void ResumeUpdate()
    {
        Refresh();
        _paused = false;
    }

    /// <summary>
    /// Shows the localized "full" text when lives are full, otherwise a clock of the time left.
    /// Example: 3725 s gives h=1, m=2, s=5 and shows "01 : 02"; 125 s gives h=0 and shows "02 :
    /// 05", switching to minutes and seconds under an hour.
    /// </summary>
    private void UpdateLifeDesc(long sec, bool full)
    {
        if (full)
        {
            if (!_lifeDesc.gameObject.activeSelf)
                _lifeDesc.gameObject.SetActive(true);

            if (_timeDesc.gameObject.activeSelf)
                _timeDesc.gameObject.SetActive(false);

            _lifeDesc.text = MultiLang.Get("full");

            return;
        }

        var h = sec / 3600;
        sec %= 3600;
        var m = sec / 60;
        sec %= 60;

        if (_lifeDesc.gameObject.activeSelf)
            _lifeDesc.gameObject.SetActive(false);

        if (!_timeDesc.gameObject.activeSelf)
            _timeDesc.gameObject.SetActive(true);

        if (h > 0)
            _timeDesc.Text = h.ToString("D2") + " : " + m.ToString("D2");
        else
            _timeDesc.Text = m.ToString("D2") + " : " + sec.ToString("D2");
    }

    /// <summary>
    /// Formats remaining infinite-life seconds. Two or more whole days use day and hour text:
    /// 200000 s gives d=2 and, from the remainder 27200 s, h=7. A single day still goes to the
    /// clock, so 90061 s gives d=1 and shows "25 : 01".
    /// </summary>
    private void UpdateInfinityLifeDesc(long sec)
    {
        var d = sec / 86400L;
        if (d > 1)
        {
            if (!_lifeDesc.gameObject.activeSelf)
                _lifeDesc.gameObject.SetActive(true);

            if (_timeDesc.gameObject.activeSelf)
                _timeDesc.gameObject.SetActive(false);

            sec %= 86400;
            var h = sec / 3600;

            _lifeDesc.text = MultiLang.Get("#d").Replace("$$", d.ToString()) + " " + MultiLang.Get("#h").Replace("$$", h.ToString());
        }
        else
        {
            var h = sec / 3600;
            sec %= 3600;
            var m = sec / 60;
            sec %= 60;

            if (h >= 100)
            {
                if (!_lifeDesc.gameObject.activeSelf)
                    _lifeDesc.gameObject.SetActive(true);

                if (_timeDesc.gameObject.activeSelf)
                    _timeDesc.gameObject.SetActive(false);

                _lifeDesc.text = MultiLang.Get("#hh").Replace("$$", h.ToString());
            }
            else
            {
                if (_lifeDesc.gameObject.activeSelf)
                    _lifeDesc.gameObject.SetActive(false);

                if (!_timeDesc.gameObject.activeSelf)
                    _timeDesc.gameObject.SetActive(true);

                if (h > 0)
                    _timeDesc.Text = h.ToString("D2") + " : " + m.ToString("D2");
                else
                    _timeDesc.Text = m.ToString("D2") + " : " + sec.ToString("D2");
            }
        }
    }

    private void RefreshLife(bool withAni = true)
    {
        // Free-coins button: it can show only while "ut" is below 3 and AlwaysShow is set;
        // otherwise it is hidden.
        var getfree = TransformUtil.FindRectTransform(transform, "coin/getfree");
        if (getfree != null && SaveHelper.Instance.GetInt("ut", 0) < 3)
        {
            if (AlwaysShow)
            {
                // ffct stores the Unix time the button was first shown, with 0 meaning never. A
                // hidden button may appear only before that or within 1800 s after it, and only
                // when a reward ad is both due and loaded.
                var ffct = SaveHelper.Instance.GetInt("ffct", 0);
                if (!getfree.gameObject.activeSelf &&
                    (ffct == 0 || Util.NowUnixTimeStamp() - ffct < 1800))
                {
                    if (CoinShopPopup.AdRewardTime() && AdManager.IsReadyVideo())
                    {
                        if (ffct == 0)
                            SaveHelper.Instance.Put("ffct", Util.NowUnixTimeStamp());

                        getfree.gameObject.SetActive(true);
                    }
                }
                else
                {
                    // An already visible button stays up past the 1800 s window and is hidden only
                    // when the ad reward is no longer available.
                    if (getfree.gameObject.activeSelf)
                    {
                        if (!CoinShopPopup.AdRewardTime() || !AdManager.IsReadyVideo())
                            getfree.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                if (getfree.gameObject.activeSelf)
                    getfree.gameObject.SetActive(false);
            }
        }
        else if (getfree != null)
        {
            if (getfree.gameObject.activeSelf)
                getfree.gameObject.SetActive(false);
        }

        UserInfo.Instance.UpdateTime();

        // Any remaining infinite-life time replaces the life number with the infinity icon and its
        // timer.
        if (UserInfo.Instance.InfinityLife > 0)
        {
            transform.Find("life/icon/infinity").gameObject.SetActive(true);
            transform.Find("life/icon/num").gameObject.SetActive(false);
            UpdateInfinityLifeDesc(UserInfo.Instance.InfinityLife);
        }
        else
        {
            transform.Find("life/icon/infinity").gameObject.SetActive(false);
            var n = TransformUtil.FindComponent<ImageText>(transform, "life/icon/num");
            n.gameObject.SetActive(true);

            if (withAni)
            {
                // Counting up takes 0.1 s per life, so going from 2 to 5 lives animates over 0.3
                // s; a drop or no change uses 0 s.
                float dur = 0f;
                if (n.CurrentNumber < UserInfo.Instance.VirtualLife)
                    dur = Mathf.Max((UserInfo.Instance.VirtualLife - (int)n.CurrentNumber) * 0.1f, 0f);
                n.ToNumber(UserInfo.Instance.VirtualLife, dur);
            }
            else
            {
                n.CurrentNumber = UserInfo.Instance.VirtualLife;
            }

            // Lives count as full only when VirtualLife equals MaxLife exactly.
            UpdateLifeDesc(UserInfo.Instance.GetRemainingLifeChargeTime(), UserInfo.Instance.VirtualLife == UserInfo.MaxLife);
        }
    }

    /// <summary>
    /// Does nothing while paused; the work is passed to OnStarted and uses _coinDesc and the life
    /// widgets that Started looks up. The coin label counts over 0.4 s when withAni is set and is
    /// set directly otherwise.
    /// </summary>
    public void Refresh(bool withAni = false)
    {
        if (_paused)
            return;

        OnStarted(() =>
        {
            RefreshLife(withAni);

            var c = TransformUtil.FindComponent<ImageText>(transform, "life/icon/num");
            if (withAni) _coinDesc.ToNumber(UserInfo.Instance.Coin, 0.4f);
            else _coinDesc.CurrentNumber = UserInfo.Instance.Coin;
        });
    }

    public void OnClickedLife(ButtonHelper btn, Vector2 p)
    {
        LifePopup.Load();
    }

    public void OnClickedCoin(ButtonHelper btn, Vector2 p)
    {
        CoinShopPopup.Load(Common.Where);
    }

    public Image ThrowInfinityLife(Vector2 from, float duration, UnityAction cb, float delay = 0f)
    {
        // Flies a heart from the given point to the life icon, then adds an infinity sprite as a
        // child of the flying image.
        var effect = PopupManager.Instance.ThrowIcon(from, transform.Find("life/icon").position,
            "ui/lobby/img_heart", duration, 1, cb, delay: delay, effectid: UIEffectPoolID.AddHeart);

        var inf = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", effect.rectTransform);
        inf.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_infinity");
        inf.SetNativeSize();

        return effect;
    }

    public Image ThrowLifeTo(Vector2 to, float duration, UnityAction cb, float delay = 0f)
    {
        // Reverse of ThrowLife: the heart starts at the life icon and flies to the given point,
        // passing -1 where the others pass 1.
        var effect = PopupManager.Instance.ThrowIcon(transform.Find("life/icon").position, to,
           "ui/lobby/img_heart", duration, -1, cb, delay: delay, effectid: UIEffectPoolID.AddHeart);
        return effect;
    }

    public Image ThrowLife(Vector2 from, float duration, UnityAction cb, float delay = 0f)
    {
        var effect = PopupManager.Instance.ThrowIcon(from, transform.Find("life/icon").position,
            "ui/lobby/img_heart", duration, 1, cb, delay: delay, effectid: UIEffectPoolID.AddHeart);

        return effect;
    }

    public Image ThrowCoin(Vector2 from, float duration, UnityAction cb, float delay = 0f)
    {
        var effect = PopupManager.Instance.ThrowIcon(from, transform.Find("coin/icon").position,
            "ui/lobby/img_coin", duration, 1, cb, delay: delay, effectid: UIEffectPoolID.AddCoin);

        return effect;
    }
}
