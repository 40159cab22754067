/*
 * Shows the weekly tournament leaderboard in a scroll view. Load opens the popup, and Init,
 * deferred until the popup has started, builds one row per entry from the template row. It places
 * the rows at fixed heights, finds the player's own row and scrolls to center it. Update tracks
 * the scroll offset, and UpdateList keeps only the rows near the viewport active. SetRankItem
 * fills one row with its rank or medal, reward icon, avatar, name, level and score.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WtLeaderboardPopup : BasePopup
{
    private float _viewportHeight;
    private float _viewportTop;
    private float _viewportBottom;

    /// <summary>
    /// Row heights in content units: the first row is taller, and every later row uses ItemHeight.
    /// All positions and scroll indices below depend on these two values.
    /// </summary>
    private const float ItemHeight = 75.9f;
    private const float FirstItemHeight = 82.5f;

    private int _visibleCount = 0;
    private int _itemCount;
    private List<RectTransform> _leaderboardItems = new List<RectTransform>();
    /// <summary>
    /// _currentIdx is the row at the top of the viewport, and _endIdx is the last row kept active.
    /// </summary>
    private int _currentIdx;
    private int _endIdx;

    private RectTransform _content;

    protected override void Started()
    {
        base.Started();
    }

    public void Init(List<WeeklyTourManager.RankInfo> leaderboard)
    {
        // Runs inside OnStarted, so the viewport and content rects are looked up only after the
        // popup has started.
        OnStarted(() =>
        {
            RectTransform list = TransformUtil.FindComponent<RectTransform>(this.transform, "leaderBoard/Viewport");
            _content = TransformUtil.FindComponent<RectTransform>(this.transform, "leaderBoard/Viewport/Content");
            _viewportHeight = list.rect.height;
            _viewportTop = list.offsetMax.y;
            _viewportBottom = list.offsetMin.y;
            // The template row is reused as row 0 and hidden. The loop adds Count − 1 clones,
            // giving Count rows, or one hidden template for an empty list.
            RectTransform item = TransformUtil.FindComponent<RectTransform>(this.transform, "leaderBoard/Viewport/Content/item");
            _leaderboardItems.Add(item);
            item.gameObject.SetActive(false);
            _visibleCount = Mathf.CeilToInt((_viewportHeight - FirstItemHeight) / ItemHeight) + 10;
            for (int i = leaderboard.Count - 2; i >= 0; --i)
            {
                RectTransform ri = GameObject.Instantiate(item, item.parent);
                _leaderboardItems.Add(ri);
            }
            int me = -1;
            _itemCount = leaderboard.Count;
            float contentHeight = 0;
            if (_itemCount > 0)
            {
                // Content height for n rows is 82.5 + (n − 1) × 75.9, so 10 rows give 765.6; an
                // empty list gives 0.
                contentHeight = FirstItemHeight + (_itemCount - 1) * ItemHeight;
            }
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            float myPos = 0;
            for (int i = 0; i < leaderboard.Count; ++i)
            {
                // Only the first entry matching the player's uid, or the Facebook id when logged
                // in, is marked as the player.
                if (me == -1)
                {
                    if (leaderboard[i].uid == ReqManager.Instance.UID || (FBHelper.Instance.IsLoggedIn() && leaderboard[i].fbid == FBHelper.Instance.FBID))
                    {
                        me = i;
                    }
                }
                SetRankItem(_leaderboardItems[i], leaderboard[i], me == i, i, _itemCount);
                // Row 0 sits 6.6 below the top, and row i sits at −(82.5 + 75.9 × (i − 1)), so row
                // 2 is at −158.4.
                if (i == 0)
                {
                    _leaderboardItems[i].anchoredPosition = new Vector2(0, -6.6f);
                }
                else
                {
                    _leaderboardItems[i].anchoredPosition = new Vector2(0, -(FirstItemHeight + ItemHeight * (i - 1)));
                }
                if (me == i)
                {
                    myPos = _leaderboardItems[i].anchoredPosition.y;
                }
            }
            // When the player is below the first row, the content scrolls to center their row,
            // clamped at 0 and at contentHeight − viewportHeight. For me = 5, a 400 viewport and
            // 10 rows: 82.5 + 303.6 − 200 + 37.95 = 224.05, which is under the 365.6 limit.
            // Otherwise the list starts at the top.
            if (me != -1 && me > 0)
            {
                myPos = Mathf.Min(Mathf.Max(FirstItemHeight + ItemHeight * (me - 1) - _viewportHeight * 0.5f + ItemHeight * 0.5f, 0f), contentHeight - _viewportHeight);
                _content.anchoredPosition = new Vector2(0, myPos);
            }
            else
            {
                _content.anchoredPosition = new Vector2(0, 0);
            }
            // SetRankItem activated every row, so UpdateList now hides the rows outside the
            // window.
            UpdateList();
            ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(this.transform, "btnConfirm");
            btn.SetAutoDisable(1, true);
            btn.OnClicked = OnClickedClose;
        });
    }

    private void Update()
    {
        if (this._content == null) {
            return;
        }
        // Maps the scroll offset to the top row: 0 while within the first row, otherwise floor((y
        // − 82.5) / 75.9) + 1, so y = 224.05 gives 2. UpdateList runs only when this index
        // changes.
        int midx = 0;
        if (_content.anchoredPosition.y > FirstItemHeight)
        {
            midx = Mathf.FloorToInt(Mathf.Abs(_content.anchoredPosition.y - FirstItemHeight) / ItemHeight) + 1;
        }
        if (_currentIdx != midx)
        {
            _currentIdx = midx;
            UpdateList();
        }
    }

    private void UpdateList()
    {
        // The window ends ceil(viewport / 75.9) + 1 rows past the top row. At the top it ends
        // after enough rows to fill the space below the taller first row, plus 2. A 400 viewport
        // gives 9 at index 2, keeping rows 1 to 9 active (one row above the top stays too), and
        // gives 7 at index 0.
        if (_currentIdx > 0)
        {
            _endIdx = _currentIdx + Mathf.CeilToInt(_viewportHeight / ItemHeight) + 1;
        }
        else
        {
            _endIdx = _currentIdx + Mathf.CeilToInt((_viewportHeight - FirstItemHeight) / ItemHeight) + 2;
        }
        for (int i = 0; i < _leaderboardItems.Count; ++i)
        {
            _leaderboardItems[i].gameObject.SetActive(i < _itemCount && (i >= _currentIdx - 1 && i <= _endIdx));
        }
    }

    private void SetRankItem(RectTransform item, WeeklyTourManager.RankInfo info, bool me, int idx, int totalCount)
    {
        // idx > −1 gates the "me" marker and the divider line.
        item.gameObject.SetActive(true);
        if (idx > -1)
        {
            item.Find("me").gameObject.SetActive(me);
        }
        ImageText rankt = TransformUtil.FindComponent<ImageText>(item, "rank");
        UnityEngine.UI.Image medaln = TransformUtil.FindComponent<UnityEngine.UI.Image>(item, "medal");
        // Ranks 1 to 3 show a medal sprite at index rank − 1 instead of number text. A negative
        // score shows "-" in place of the rank.
        if (info.rank > 0 && info.rank <= 3)
        {
            rankt.gameObject.SetActive(false);
            medaln.gameObject.SetActive(true);
            medaln.sprite = Common.Instance.LoadResource<Sprite>(WeeklyTourUI.MedalSprites[info.rank - 1]);
            medaln.SetNativeSize();
        }
        else
        {
            medaln.gameObject.SetActive(false);
            rankt.gameObject.SetActive(true);
            if (me)
            {
                rankt.TextColor = Util.RGBColor(255, 255, 255);
            } else
            {
                rankt.TextColor = Util.RGBColor(21, 113, 160);
            }
            if (info.score < 0)
            {
                rankt.Text = "-";
            } else
            {
                rankt.Text = info.rank.ToString();
            }
        }
        UnityEngine.UI.Image rewardbg = TransformUtil.FindComponent<UnityEngine.UI.Image>(item, "reward");
        // Reward icons go only to positive scores with a rank up to 33. Ranks 1, 2 and 3 each get
        // their own icon, and ranks 4 to 33 share one.
        if (info.score > 0 && info.rank <= 33)
        {
            rewardbg.gameObject.SetActive(true);
            string sprite;
            if (info.rank == 1)
            {
                sprite = "img/dailytour/dailytour/wt_rankitem/dt_rewardicon_01";
            }
            else if (info.rank == 2)
            {
                sprite = "img/dailytour/dailytour/wt_rankitem/dt_rewardicon_02";
            }
            else if (info.rank == 3)
            {
                sprite = "img/dailytour/dailytour/wt_rankitem/dt_rewardicon_03";
            }
            else
            {
                sprite = "img/dailytour/dailytour/wt_rankitem/dt_rewardicon_04";
            }
            rewardbg.sprite = Common.Instance.LoadResource<Sprite>(sprite);
        } else
        {
            if (rewardbg.gameObject.activeSelf)
            {
                rewardbg.gameObject.SetActive(false);
            }
        }
        FBImage fb = TransformUtil.FindComponent<FBImage>(item, "img");
        // The default avatar is chosen by uid and used directly when there is no Facebook id;
        // otherwise SetById loads the picture.
        fb.DefaultSprite = Common.Instance.LoadResource<Sprite>(FBImage.getDefaultFriendsSprite(info.uid));
        if (string.IsNullOrEmpty(info.fbid))
        {
            fb.Image.sprite = fb.DefaultSprite;
        } else
        {
            fb.SetById(info.fbid);
        }
        ImageText lv = TransformUtil.FindComponent<ImageText>(item, "lv");
        MultiLangHelper nameText = TransformUtil.FindComponent<MultiLangHelper>(item, "name");
        // The player's own row uses white text and the localized "me" label. Other rows use blue
        // and the name passed through GetNameStr with 15 and "..", falling back to the localized
        // "user" plus the uid.
        if (me)
        {
            lv.TextColor = Util.RGBColor(255, 255, 255);
            nameText.Text.color = Util.RGBColor(255, 255, 255);
            nameText.SetText(MultiLang.Get("me"));
        } else
        {
            lv.TextColor = Util.RGBColor(21, 113, 160);
            nameText.Text.color = Util.RGBColor(21, 113, 160);
            if (string.IsNullOrEmpty(info.uname))
            {
                nameText.SetText(Util.GetNameStr(MultiLang.Get("user") + info.uid, 15, ".."));
            } else
            {
                nameText.SetText(Util.GetNameStr(info.uname, 15, ".."));
            }
        }
        
        lv.Text = info.level.ToString();
        ImageText score = TransformUtil.FindComponent<ImageText>(item, "scorebg/score");
        // Negative scores display as 0.
        score.CurrentNumber = Mathf.Max(info.score, 0);
        if (idx > -1)
        {
            // The divider line is hidden on the last row.
            item.Find("line").gameObject.SetActive(idx < totalCount - 1);
        }
    }

    public static WtLeaderboardPopup Load(List<WeeklyTourManager.RankInfo> leaderboard)
    {
        WtLeaderboardPopup popup = PopupManager.Instance.LoadPopup<WtLeaderboardPopup>("wtLeaderboard");
        popup.Init(leaderboard);
        return popup;
    }
}
