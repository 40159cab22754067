/*
 * Lines up the active children of this object in a horizontal row. Children marked Except or
 * inactive are skipped. RefreshContent measures the children, records the natural width in OrgSize
 * and shrinks the scale when FitScale is on and the row would exceed MaxSize.x. Fit then places
 * each child's anchored position at its slot's centre using the cached widths.
 */
using UnityEngine;
using UnityEngine.Events;

public class UIAlignHelper : MonoBehaviourEx {
    public enum Alientment
    {
        Left,
        Center,
        Right
    }

    public Alientment Align = Alientment.Center;
    public Vector2 StartMargin;
    public Vector2 Margin;
    public bool FitScale;
    public float FitScaleFactor = 1;
    public Vector2 OrgSize;
    public Vector2 MaxSize;
    public UnityAction RefreshCallback;
    override protected void OnDestroy()
    {
        base.OnDestroy();
        RefreshCallback = null;
    }

    protected override void Started()
    {
        base.Started();
        Refresh();
    }
    /// <summary>
    /// Widths indexed by child index; skipped children keep 0.
    /// </summary>
    private float[] _widthList;
    public void Refresh()
    {
        RefreshContent();
    }

    void RefreshContent()
    {
        float size = 0;
        _widthList = new float[transform.childCount];
        for(int i = 0; i < transform.childCount ; i++)
        {
            var exc = transform.GetChild(i).GetComponent<UIAlignHelperElement>();
            if (exc != null && exc.Except == true)
                continue;
            if (transform.GetChild(i).gameObject.activeSelf == false)
                continue;

            var rect = transform.GetChild(i).GetComponent<RectTransform>();
            _widthList[i] = rect.GetWidth();
            size += _widthList[i] + Margin.x;
        }
        // Removes the spacing added after the last child. Widths 40 and 60 with Margin.x 10 give
        // 110; with FitScale and MaxSize.x 55 the factor is 0.5.
        size -= Margin.x;
        OrgSize.x = size;
        FitScaleFactor = 1;
        if(FitScale && size > MaxSize.x)
        {
            FitScaleFactor = MaxSize.x / size;
            size = MaxSize.x;
        }

        Fit(new Vector2(size, 0), FitScaleFactor);
    }

    /// <summary>
    /// Uses widths cached by the last measurement, so a change in children needs Refresh first.
    /// With the example above and Center alignment, startX is -27.5, the first child sits at -17.5
    /// and the second at 12.5.
    /// </summary>
    public void Fit(Vector2 size, float scale)
    {
        if(_widthList == null)
        {
            this.Refresh();
        }

        FitScaleFactor = scale;
        float width = size.x;
        RectTransform rect;
        float startX = 0;
        if (Align == Alientment.Center)
        {
            startX = -width * 0.5f;
        }
        else if(Align == Alientment.Right)
        {
            startX = -width;
        }
        startX += StartMargin.x * scale;
        for (int i = 0; i < transform.childCount; i++)
        {
            var exc = transform.GetChild(i).GetComponent<UIAlignHelperElement>();
            if (exc != null && exc.Except == true)
                continue;

            if (transform.GetChild(i).gameObject.activeSelf == false)
                continue;

            rect = transform.GetChild(i).GetComponent<RectTransform>();
            width = _widthList[i];
            var pos = rect.anchoredPosition;
            pos.x = startX + (width * 0.5f) * scale;
            rect.anchoredPosition = pos;
            rect.localScale = new Vector3(scale, scale, 1);
            startX += (width + Margin.x) * scale;
        }
    }
}
