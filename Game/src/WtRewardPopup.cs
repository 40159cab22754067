/*
 * Announces the player's weekly-tournament rank with a rank box and localized text, and opens the
 * reward box popup when the player confirms.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

public class WtRewardPopup : BasePopup
{
    WeeklyTourManager.RewardInfo _info;

    protected override void Started()
    {
        base.Started();

        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        btn.SetAutoDisable();
        btn.OnClicked = OnClickedClose;
        
        // Spins the item background one full turn every 36 s, forever.
        transform.Find("itembg1").DORotate(new Vector3(0.0f, 0.0f, 360.0f), 36.0f, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
    }

    public void Init(WeeklyTourManager.RewardInfo info)
    {
        _info = info;

        string numToStr = string.Empty;
        // Ranks 1 to 3 use their own box and ordinal text; any other rank uses box4 with the rank
        // substituted, so 5 replaces the "$$" in "th".
        if (info.rank == 1)
        {
            transform.Find("box1").gameObject.SetActive(true);
            numToStr = MultiLang.Get("1st");
        }
        else if (info.rank == 2)
        {
            transform.Find("box2").gameObject.SetActive(true);
            numToStr = MultiLang.Get("2nd");
        }
        else if (info.rank == 3)
        {
            transform.Find("box3").gameObject.SetActive(true);
            numToStr = MultiLang.Get("3rd");
        }
        else
        {
            transform.Find("box4").gameObject.SetActive(true);
            numToStr = MultiLang.Get("th").Replace("$$", info.rank.ToString());
        }

        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(transform, "desc");
        txt.SetText(MultiLang.Get("desc_wt_reward").Replace("$$", numToStr));
    }

    /// <summary>
    /// Moves the caller's OnClosed callback to the reward box popup, clearing it first so the base
    /// close does not fire it; the callback runs only when the reward box closes.
    /// </summary>
    protected override void OnClickedClose(ButtonHelper btn, Vector2 p)
    {
        UnityAction onClosed = this.OnClosed;
        this.OnClosed = null;
        base.OnClickedClose(btn, p);
        WtRewardBoxPopup next = WtRewardBoxPopup.Load(_info);
        next.OnClosed = onClosed;
    }

    static public WtRewardPopup Load(WeeklyTourManager.RewardInfo info)
    {
        WtRewardPopup popup = PopupManager.Instance.LoadPopup<WtRewardPopup>("wtReward");
        popup.Init(info);

        return popup;
    }
}
