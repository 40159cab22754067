/*
 * Shows the remaining VIP time and a countdown to the next daily VIP gift, redrawn twice a second
 * while open, and closes itself once the player is no longer VIP.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class VIPBenefitsPopup : BasePopup
{
    private float _lastRefreshTime;

    protected override void Started()
    {
        base.Started();
        RefreshTime();
    }

    private void RefreshTime()
    {
        // VIPTime is split into days, hours, minutes and seconds by repeated division and
        // remainder, so 90061 seconds gives 1 day, 1 h, 1 min and 1 s. With at least one day left
        // only days and hours show; otherwise the text is HH:MM:SS.
        long sec = UserInfo.Instance.VIPTime;
        long days = sec / 60 / 60 / 24;
        sec %= 60 * 60 * 24;
        long hrs = sec / 60 / 60;
        sec %= 60 * 60;
        long mins = sec / 60;
        sec %= 60;
        MultiLangHelper time = TransformUtil.FindComponent<MultiLangHelper>(transform, "bg/desc/time");
        string timeStr;
        if (days > 0)
        {
            timeStr = MultiLang.Get("#d").Replace("$$", days + "") + " " + MultiLang.Get("#h").Replace("$$", hrs + "");
        }
        else
        {
            timeStr = hrs.ToString("D2") + ":" + mins.ToString("D2") + ":" + sec.ToString("D2");
        }
        time.SetText(MultiLang.Get("endin") + " " + timeStr);
        // The next gift is due one day after the last one. Its countdown shows only if that time
        // falls before VIP ends, and it is clamped at zero once due. Otherwise the countdown row
        // is hidden and its label is moved over.
        long nextGiftTime = UserInfo.Instance.LastVIPGiftTime + 60 * 60 * 24;
        if (nextGiftTime < UserInfo.Instance.VIPEndTime)
        {
            sec = nextGiftTime - Util.NowUnixTimeStamp();
            if (sec < 0) {
                sec = 0;
            }
            hrs = sec / 60 / 60;
            sec %= 60 * 60;
            mins = sec / 60;
            sec %= 60;
            MultiLangHelper nextGift = TransformUtil.FindComponent<MultiLangHelper>(transform, "bg/row1/bg/time");
            timeStr = hrs.ToString("D2") + ":" + mins.ToString("D2") + ":" + sec.ToString("D2");
            nextGift.SetText(MultiLang.Get("vip_next_gift").Replace("$$", timeStr));
        } else
        {
            transform.Find("bg/row1/bg").gameObject.SetActive(false);
            TransformUtil.FindRectTransform(transform, "bg/row1/txt").anchoredPosition = new Vector2(369, 2);
        }
    }

    private void Update()
    {
        if (Closable)
        {
            if (!UserInfo.Instance.IsVIP)
            {
                Close();
            }
        }
        // The half-second check uses realtimeSinceStartup, which is not scaled by Time.timeScale.
        if (Time.realtimeSinceStartup - _lastRefreshTime > 0.5f)
        {
            _lastRefreshTime = Time.realtimeSinceStartup;
            RefreshTime();
        }
    }
}
