/*
 * Builds a horizontally paged album with one page per episode, each centred in a content strip as
 * wide as the canvas times the episode count. Started lays the pages out and locks and greys every
 * episode above _currentEpisode, so Init has to set that value before Started runs. Init's
 * OnStarted callback then jumps to the stored episode. Each frame, Update fades the left and right
 * arrows near the ends and keeps only the current page and its two neighbours active. The arrow
 * buttons tween the scroll rect one page at a time.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

public class AlbumPopup : BasePopup
{
    public AlbumPopup()
    {
    }

    /// <summary>
    /// Releases the cached transforms and images after the base teardown.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        _navi = null;
        _content = null;
        _list = null;
    }

    protected override void Started()
    {
        base.Started();

        // Banner targets raise the bottom edge by the safe area's y in canvas units.
        if (Session.IsBannerTarget())
        {
            var rbTR = TransformUtil.ScreenToCanvasPos(new Vector2(0, Common.SafeArea.y), Vector2.zero, RectTransform);
            RectTransform.offsetMin = new Vector2(0, rbTR.y);
        }

        Image bg = TransformUtil.FindComponent<Image>(transform, "bg");
        Canvas c = transform.GetParentCanvas();
        CanvasHelper h = c.GetComponent<CanvasHelper>();
        // On non-3:4 screens the background is scaled uniformly by the height-to-width stretch.
        // For a 1080x2340 canvas over a 1080x1920 design, xScale 1 and yScale 1.21875 give ratio
        // 1.21875.
        if (!Util.IsRatio34())
        {
            RectTransform crt = c.GetComponent<RectTransform>();
            float xScale = crt.rect.width / RootObject.DesignResolution.x;
            float yScale = crt.rect.height / RootObject.DesignResolution.y;
            float ratio = yScale / xScale;
            bg.transform.localScale = new Vector3(ratio, ratio, 1f);
        }

        _content = TransformUtil.FindComponent<RectTransform>(transform, "Scroll View/Viewport/Content");

        var rt = transform.GetParentCanvas().GetComponent<RectTransform>().rect;
        float w = rt.width;
        float width = ClientInfo.MaxEpisode * w;

        _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

        // _tick is the scroll distance between neighbouring pages. With 5 episodes and w = 1080,
        // width = 5400 and _tick = 4320 / 4 = 1080.
        _tick = (width - w) / (ClientInfo.MaxEpisode - 1);

        Transform item1 = _content.transform.Find("ep1");
        Transform newItem = null;

        // This reduces to w / 2, so in that example pages sit at 540, 1620, 2700 and so on, each
        // centred on its own screen-width slot.
        _startX = width - (w * 0.5f) - ((ClientInfo.MaxEpisode - 1) * _tick);

        for (int i = 1; i <= ClientInfo.MaxEpisode; ++i)
        {
            // Clones are taken from the template while it is still unmodified, and the template
            // itself becomes the last episode. _list therefore runs in episode order, with index i
            // - 1 holding episode i.
            if (i == ClientInfo.MaxEpisode)
            {
                newItem = item1;
            }
            else
            {
                newItem = Instantiate(item1, _content.transform);
            }
            if (i <= _currentEpisode)
            {
                newItem.Find("lock").gameObject.SetActive(false);
                TransformUtil.FindComponent<Image>(newItem, "mask/Image").material = null;
            }
            else
            {
                newItem.Find("lock").gameObject.SetActive(true);
                TransformUtil.FindComponent<Image>(newItem, "mask/Image").material = Common.Instance.GrayscaleMaterial;
            }
            Image mask = TransformUtil.FindComponent<Image>(newItem, "mask/Image");
            UpdateItem(mask, i);
            TransformUtil.FindComponent<Text>(newItem, "lvbox/lv").text = MultiLang.Get("levels#").Replace("$$", ClientInfo.MinEpisodeLevelStr(i) + "-" + ClientInfo.MaxEpisodeLevelStr(i));

            RectTransform rtItem = newItem.GetComponent<RectTransform>();
            var anchor = rtItem.anchoredPosition;
            anchor.x = _startX + (_tick * (i - 1));
            rtItem.anchoredPosition = anchor;

            _list.Add(newItem);
        }

        TransformUtil.FindComponent<ButtonHelper>(transform, "btnBack").OnClicked = OnClickedBack;
        TransformUtil.FindComponent<ButtonHelper>(transform, "btnLeft").OnClicked = OnClickedLeft;
        TransformUtil.FindComponent<ButtonHelper>(transform, "btnRight").OnClicked = OnClickedRight;

        _navi[0] = TransformUtil.FindComponent<Image>(transform, "btnLeft");
        _navi[1] = TransformUtil.FindComponent<Image>(transform, "btnRight");
    }


    /// <summary>
    /// The image stays black until the sprite arrives, and it is left untouched if the popup has
    /// died meanwhile. Episode 7 loads "ui/album/ep007".
    /// </summary>
    void UpdateItem(Image img, int en)
    {
        img.color = Color.black;
        Common.Instance.LoadResourceAsync<Sprite>("ui/album/ep" + en.ToString("D3"), (Object o) =>
        {
            if (o != null && !IsDead)
            {
                img.sprite = o as Sprite;
                img.color = Color.white;
            }
        });
    }

    void CheckNaviActive()
    {
        // idx is the fractional page position. The left arrow hides within 0.3 of the first page
        // and the right arrow within 0.3 of the last. With 5 pages the right arrow hides past 3.7.
        // The flags stop the fade being restarted every frame.
        float idx = Mathf.Abs(_content.anchoredPosition.x) / _tick;
        if (idx < 0.3f && _naviVisible[0])
        {
            _naviVisible[0] = false;
            _navi[0].color = new Color(1, 1, 1, 0);
        }
        else if (idx > 0.3f && !_naviVisible[0])
        {
            _naviVisible[0] = true;
            _navi[0].DOFade(1, 0.2f);
        }

        if (idx > (ClientInfo.MaxEpisode - 2) + 0.7f && _naviVisible[1])
        {
            _naviVisible[1] = false;
            _navi[1].DOFade(0, 0.2f);
        }
        else if (idx < (ClientInfo.MaxEpisode - 2) + 0.7f && !_naviVisible[1])
        {
            _naviVisible[1] = true;
            _navi[1].DOFade(1, 0.2f);
        }
    }
    void Update()
    {
        CheckNaviActive();

        // The visible set is rebuilt only when the rounded page index changes.
        int idx = Mathf.RoundToInt(Mathf.Abs(_content.anchoredPosition.x) / _tick);
        if (_currentidx != idx)
        {
            UpdateList();
        }
    }

    void OnClickedBack(ButtonHelper btn, Vector2 p)
    {
        Close(true, null);
    }

    void OnClickedLeft(ButtonHelper btn, Vector2 p)
    {
        Move(-1);
    }

    void OnClickedRight(ButtonHelper btn, Vector2 p)
    {
        Move(1);
    }

    /// <summary>
    /// The target page is clamped to 0 through MaxEpisode - 1 and then tweened as a normalized
    /// position. From page 3 of 5, moving right gives 4 / 4 = 1.0.
    /// </summary>
    void Move(int direction)
    {
        int idx = Mathf.RoundToInt(Mathf.Abs(_content.anchoredPosition.x) / _tick);

        if (direction < 0)
        {
            idx = idx - 1 < 0 ? 0 : idx - 1;
        }
        else
        {
            idx = idx + 1 < ClientInfo.MaxEpisode ? idx + 1 : ClientInfo.MaxEpisode - 1;
        }

        ScrollRect sr = TransformUtil.FindComponent<ScrollRect>(transform, "Scroll View");
        sr.DOHorizontalNormalizedPos((float)idx / (ClientInfo.MaxEpisode - 1), 0.2f);
    }

    void UpdateList()
    {
        int idx = Mathf.RoundToInt(Mathf.Abs(_content.anchoredPosition.x) / _tick);
        _currentidx = idx;

        for (int i = 0; i < _list.Count; ++i)
        {
            // Only the pages idx - 1, idx and idx + 1 stay active. For idx 2 that is list entries
            // 1, 2 and 3.
            _list[i].gameObject.SetActive(i >= _currentidx - 1 && i < _currentidx + 2);
        }
    }

    /// <summary>
    /// The episode is stored only while none has been set. Either way, the scroll jumps to the
    /// stored episode once started. Episode 3 of 5 gives (3 - 1) / 4 = 0.5.
    /// </summary>
    public void Init(int currentEpisode)
    {
        if (_currentEpisode != 0)
        {
            OnStarted(() =>
            {
                ScrollRect sr = TransformUtil.FindComponent<ScrollRect>(transform, "Scroll View");
                sr.horizontalNormalizedPosition = (_currentEpisode - 1f) / (ClientInfo.MaxEpisode - 1);
                UpdateList();
            });
            return;
        }

        _currentEpisode = currentEpisode;
        OnStarted(() =>
        {
            ScrollRect sr = TransformUtil.FindComponent<ScrollRect>(transform, "Scroll View");
            sr.horizontalNormalizedPosition = (_currentEpisode - 1f) / (ClientInfo.MaxEpisode - 1);
            UpdateList();
        });
    }

    /// <summary>
    /// On reuse, the bottom offset is pinned to the safe area bottom, and the top offset is set to
    /// the gap between the screen top and the safe area top in canvas units, clamped to at least 0.
    /// </summary>
    public override void OnReuse()
    {
        base.OnReuse();
        TransformUtil.FindComponent<ButtonHelper>(transform, "btnBack").SetAutoDisable(1, true);

        OnStarted(() =>
        {
            var rbTR = TransformUtil.ScreenToCanvasPos(new Vector2(0, Common.SafeArea.y), Vector2.zero, RectTransform);
            RectTransform.offsetMin = new Vector2(0, rbTR.y);

            var rbBR = TransformUtil.ScreenToCanvasPos(new Vector2(0, Screen.height), Vector2.zero, RectTransform);
            var rtBR = TransformUtil.ScreenToCanvasPos(new Vector2(0, Common.SafeArea.y + Common.SafeArea.height), Vector2.zero, RectTransform);

            RectTransform.offsetMax = new Vector2(0, Mathf.Max(rbBR.y - rtBR.y, 0));

            Util.Log("anchor", new Vector2(0, rbTR.y), new Vector2(0, Mathf.Max(rbBR.y - rtBR.y, 0)));
        });
    }

    float _tick = 0f;
    RectTransform _content;
    int _currentEpisode = 0;
    float _startX = 0f;
    int _currentidx;

    bool[] _naviVisible = new bool[2];
    Image[] _navi = new Image[2];

    List<Transform> _list = new List<Transform>();
    List<bool> _listInited = new List<bool>();
}
