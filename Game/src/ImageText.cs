/*
 * Draws a string as a row of sprite images, one per character, and can animate a whole number
 * counting from one value to another. DrawText looks up each character in units, reuses or creates
 * an image from Prefab for every character that has a sprite, and destroys leftover images. It
 * then sizes this RectTransform to the row and places the images left to right around its pivot.
 * ToNumber drives the text through a DOTween tween that writes Text on each changed value. _nums,
 * _prevText and the tween fields are shared state between these paths.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine.Events;
using System;

public class ImageText : MonoBehaviourEx
{
    public GameObject Prefab;
    [SerializeField]
    string _text = "0";
    public Color TextColor = Color.white;
    /// <summary>
    /// The text of the last completed layout; DrawText uses it to drop trailing images when the new
    /// text is shorter.
    /// </summary>
    private string _prevText;
    [Serializable]
    public struct NumUnit
    {
        public string Key;
        public Sprite Sprite;
        public Margin Margin;

        public NumUnit(string k)
        {
            Key = k;
            Sprite = null;
            Margin = new Margin();
        }
    }

    /// <summary>
    /// Character-to-sprite table. A character with no matching key, or whose entry has no Sprite,
    /// is skipped and takes no space.
    /// </summary>
    public NumUnit[] units = new NumUnit[]
    {
        new NumUnit("0"),
        new NumUnit("1"),
        new NumUnit("2"),
        new NumUnit("3"),
        new NumUnit("4"),
        new NumUnit("5"),
        new NumUnit("6"),
        new NumUnit("7"),
        new NumUnit("8"),
        new NumUnit("9"),
        new NumUnit(","),
        new NumUnit("."),
        new NumUnit("$")
    };
    public Material Material;
    private Tweener _tweener;
    /// <summary>
    /// Completion callback of the running tween, kept so it can still be called when a newer
    /// ToNumber cuts that tween off.
    /// </summary>
    private TweenCallback _tweenerCb;
    public class ImageNumber
    {
        public RectTransform RectTransform;
        public Image Image;
        public NumUnit Unit;
    }
    /// <summary>
    /// Images in display order; index k is the k-th character that has a sprite, not the k-th
    /// character of the text.
    /// </summary>
    private List<ImageNumber> _nums = new List<ImageNumber>();
    /// <summary>
    /// Setting the text redraws at once, so every assignment rebuilds the layout.
    /// </summary>
    public string Text
    {
        get
        {
            return _text;
        }
        set
        {
            _text = value;
            DrawText();
        }
    }

    public bool IsAnimating()
    {
        return this._tweener != null && this._tweener.IsPlaying();
    }
   
    private long _currentNum = 0;
    private long _aniNum = 0;
    /// <summary>
    /// Setting this also sets the animated value, so no tween runs; the text update goes through
    /// OnStarted.
    /// </summary>
    public long CurrentNumber
    { 
        get
        {
            return _currentNum;
        }
        set
        {
            _currentNum = _aniNum = value;
            OnStarted(() =>
            {
                // "n0" gives group separators and no decimals, e.g. 12345 becomes "12,345" under a
                // comma-grouping culture; "," and "." both have units entries.
                this.Text = value.ToString("n0");
            });
        }
    }

    public long AnimatingNum
    {
        get
        {
            return _aniNum;
        }
    }
    protected override void Started()
    {
        base.Started();
        // Builds the layout from scratch once the component has started.
        Reset();
    }

    [Serializable]
    public struct Margin
    {
        public float Left;
        public float Right;
        public float Bottom;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _tweener = null;
        Prefab = null;
        Material = null;
        _nums = null;
    }

    /// <summary>
    /// Destroys every child of this transform, including any not tracked in _nums, then rebuilds
    /// from the current text when a Prefab is set.
    /// </summary>
    public void Reset()
    {
        for (var i = transform.childCount - 1; i >= 0; i--)
        {
            transform.GetChild(i).Destroy();
        }

        this._nums.Clear();

        if (this.Prefab != null)
        {
            DrawText(true);
        }
    }

    void DrawText(bool force = false)
    {
        // When the text got shorter, images past the new length are destroyed first. Example:
        // "1,000" to "999" removes the images at indexes 4 and 3.
        if (!string.IsNullOrEmpty(_prevText))
        {
            for(int i = _prevText.Length; i > _text.Length; i --)
            {
                if (i-1 < _nums.Count)
                {
                    _nums[i - 1].RectTransform.Destroy();
                    _nums.RemoveAt(i - 1);
                }
            }
        }

        // Empty text keeps the old size and positions; the loop above has already removed the
        // images.
        if (_text.Length == 0)
        {
            return;
        }

        GameObject node = null;
        ImageNumber num = null;
        // Counts skipped characters, so i - ignore is the image index. In "1a2" with no "a" entry,
        // "2" goes to index 1.
        int ignore = 0;
        float allWidth = 0;
        float maxHeight = 0;
        NumUnit unit = new NumUnit();

        for(int i = 0; i < _text.Length; i ++)
        {
            var key = _text[i];
            bool isValid = false;
            foreach (var pair in units)
            {
                if (pair.Key == key.ToString())
                {
                    unit = pair;
                    isValid = true;
                    break;
                }
            }

            if (!isValid || unit.Sprite == null)
            {
                ignore++;
                continue;
            }
            
            // Creates a new image when no earlier one can be reused. Its anchors and pivot are
            // bottom-left, so localPosition sets its bottom-left corner.
            if (i - ignore >= _nums.Count)
            {
                node = GameObject.Instantiate(Prefab, transform);
                var image = node.GetComponent<Image>();
                image.sprite = unit.Sprite;
                image.color = TextColor;
                image.material = Material;
                var rect = node.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(unit.Sprite.rect.width, unit.Sprite.rect.height);
                rect.anchorMax = new Vector2(0, 0);
                rect.anchorMin = new Vector2(0, 0);
                rect.pivot = new Vector2(0, 0);
                num = new ImageNumber() { RectTransform = rect, Unit = unit, Image = image };
                this._nums.Add(num);
            }
            else
            {
                // Reuses an image and swaps only its sprite, size and unit; color and material
                // stay as they were set at creation.
                num = _nums[i - ignore];
                num.RectTransform.sizeDelta = new Vector2(unit.Sprite.rect.width, unit.Sprite.rect.height);
                num.Image.sprite = unit.Sprite;
                num.Unit = unit;
            }

            // The row width is each sprite's width plus its left and right margins; the height is
            // the tallest sprite, with bottom margins not counted.
            allWidth += num.Unit.Sprite.rect.width;
            allWidth += num.Unit.Margin.Left + num.Unit.Margin.Right;
            if (maxHeight < num.Unit.Sprite.rect.height)
            {
                maxHeight = num.Unit.Sprite.rect.height;
            }
        }

        // Drops images beyond the number of characters that have sprites.
        for (int i = _nums.Count - 1; i >= _text.Length - ignore; i --)
        {
            _nums[i].RectTransform.Destroy();
            _nums.RemoveAt(i);
        }

        var transRect = GetComponent<RectTransform>();
        transRect.sizeDelta = new Vector2(allWidth, maxHeight);
        if (this._nums.Count == 0)
        {
            return;
        }

        var pos = new Vector3(0f, 0f, 0f);
        // Starts at -pivot.x * width so the row fills the rect for any pivot. Example: pivot 0.5
        // and width 100 start at -50.
        pos.x = transRect.pivot.x * -1f * allWidth;
        for (var i = 0; i < this._nums.Count; i++)
        {
            num = this._nums[i];
            pos.x += num.Unit.Margin.Left; // margin
            pos.y = transRect.pivot.y * -1f * maxHeight + num.Unit.Margin.Bottom;
            num.RectTransform.localPosition = pos;
            // Advances by the image width, which equals the sprite width because its anchors
            // coincide, then by the right margin.
            pos.x += num.RectTransform.rect.width + num.Unit.Margin.Right;
        }

        _prevText = _text;

        // Lets an enclosing UIAlignHelper re-measure, because this object's width may have
        // changed.
        var align = GetComponentInParent<UIAlignHelper>();
        if (align != null)
        {
            align.Refresh();
        }
    }

    /// <summary>
    /// Animates the shown number from one value to another over duration seconds. A tween that is
    /// still playing is ended first, and its stored callback runs if it is still set.
    /// </summary>
    public void ToNumber(long from, long to, float duration = 0.5f, TweenCallback callback = null, Ease ease = Ease.Linear, UnityAction<long> changeCb = null)
    {
        if (this._tweener != null && this._tweener.IsPlaying())
        {
            this._tweener.Kill(true);
            if (_tweenerCb != null)
            {
                _tweenerCb();
                _tweenerCb = null;
            }
        }
        // The target is stored at once, so CurrentNumber reports the end value during the whole
        // animation.
        this._aniNum = from;
        this._currentNum = to;
        this._tweenerCb = callback;

        // The setter ignores repeated values, so the text is rebuilt only when the shown number
        // changes; changeCb gets each new value.
        this._tweener = DOTween.To(() => this._aniNum, value =>
        {
            if (_aniNum == value)
            {
                return;
            }
            this._aniNum = value;
            this.Text = value.ToString("n0");
            if (changeCb != null)
            {
                changeCb(value);
            }
        }, to, duration).SetEase(ease).SetTarget(this.transform);
        // On completion the tween fields are cleared before the callback runs, so IsAnimating is
        // false inside the callback.
        this._tweener.OnComplete(() =>
        {
            this._tweener = null;
            this._tweenerCb = null;
            if (callback != null)
            {
                callback();
            }
        }) ;
    }

    /// <summary>
    /// Starts from the last target, not from the value currently on screen. A call made
    /// mid-animation therefore jumps to the earlier end value first.
    /// </summary>
    public void ToNumber(long to, float duration = 0.5f, TweenCallback callback = null, Ease ease = Ease.Linear, UnityAction<long> changeCb = null)
    {
        ToNumber(_currentNum, to, duration, callback, ease, changeCb);
    }
}
