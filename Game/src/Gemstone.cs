/*
 * A gemstone is a coloured obstacle that only takes damage from side attacks by a block of its
 * current colour, and that changes colour after each hit that leaves it alive. Its colour comes
 * from a level property kept in _initColor, or otherwise is drawn at random from ColorList.
 * SetColor records the colour and swaps in the sprite from SpriteMap, either at once or through a
 * hit animation. Init runs on reuse and when properties are applied after start, and it applies
 * the colour plus the reset animation for the current life. JsonData and FromJsonData carry
 * CurrentColor across save and load.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class Gemstone : CrushableObject
{
    public const string ID = "gemstone";
    private static CryptInt _score = new CryptInt(500);
    /// <summary>
    /// Sprite resource path for each gem colour; SetColor looks it up with CurrentColor.
    /// </summary>
    public static Dictionary<NormalBlock.ColorType, string> SpriteMap = new Dictionary<NormalBlock.ColorType, string>()
{
    { NormalBlock.ColorType.Blue,"img/ingame/block/obstacle/gemstone_ss/gemstone_b"},
    { NormalBlock.ColorType.Green,"img/ingame/block/obstacle/gemstone_ss/gemstone_g"},
    { NormalBlock.ColorType.Pink,"img/ingame/block/obstacle/gemstone_ss/gemstone_p"},
    { NormalBlock.ColorType.Red,"img/ingame/block/obstacle/gemstone_ss/gemstone_r"},
    { NormalBlock.ColorType.Purple,"img/ingame/block/obstacle/gemstone_ss/gemstone_v"},
    { NormalBlock.ColorType.White,"img/ingame/block/obstacle/gemstone_ss/gemstone_w" }
};


    public NormalBlock.ColorType CurrentColor;
    private NormalBlock.ColorType _initColor;

    /// <summary>
    /// Candidate colours for random changes; setting ColorList after start picks a new colour at
    /// once, without a hit animation.
    /// </summary>
    public List<NormalBlock.ColorType> _colorList;

    public Gemstone()
    {
    }

    public override int Score
    {
        get
        {
            // Uses the same rounding as the other scaled scores; e.g. InitLife 2 and DefaultLife 2
            // leave 500 unchanged.
            return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
        }
    }


    public List<NormalBlock.ColorType> ColorList
    {
        get
        {
            return _colorList;
        }
        set
        {
            _colorList = value;
            if (IsStarted)
                ChangeColor(false);
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        SoundManager.Instance.PlayEffect("obstacle_rock_break2");

        ShowRemoveEffect();

        AniHelper.Play("gemstone_remove01");
        FireScoreEvent();

        // Removal is reported 0.4 seconds after the break animation starts, not on an animation
        // event.
        DOVirtual.DelayedCall(0.4f, () => Callback(CBID_REMOVE)).SetTarget(transform);
    }

    void ShowRemoveEffect()
    {
        var effect = EffectPool.Instance.GetItem<Transform>("gemstone_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(0.9f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse()
    {
        base.OnReuse();

        // Both colours are cleared before Init, so a pooled gemstone drops its earlier colour;
        // Init then draws from ColorList unless properties set _initColor again.
        CurrentColor = NormalBlock.ColorType.None;
        _initColor = NormalBlock.ColorType.None;
        Init();
    }

    void Init()
    {
        OnStarted(() =>
        {
            // A fixed colour from properties wins; with none, a random colour comes from
            // ColorList, and with neither the colour stays as it is.
            if (_initColor == NormalBlock.ColorType.None && _colorList != null)
                ChangeColor(false);
            else if (_initColor != NormalBlock.ColorType.None)
                SetColor(_initColor, false);

            if (Life == 2)
                AniHelper.Play("gemstone_reset02");
            else
                AniHelper.Play("gemstone_reset01");
        });

    }

    public override bool OnSideAttacked(Page page, int attackTime, string with = null)
    {
        if (Over != null)
            return Over.OnSideAttacked(page, attackTime, with);
        else if (_attackedTime == attackTime && _attackedCount == 1)
            return false;

        // Only an attack whose source colour, converted by NormalBlock.ToColor, equals
        // CurrentColor damages the gem; e.g. a red gem ignores an attack from a blue block.
        if (CurrentColor != NormalBlock.ToColor(with))
            return false;

        return OnAttacked(page, attackTime, 0, with);

    }

    protected override void OnAfterAttacked(Page page, string with = null)
    {
        // Only the life-zero case is handled here; a hit the gem survives goes through
        // OnChangedLife instead.
        if (Life == 0)
            OnLifeZero(page, with);
    }

    void ChangeColor(bool attacked, UnityAction cb = null)
    {
        if (ColorList.Count == 0)
            SetColor(CurrentColor, attacked, cb);
        else if (ColorList.Count > 1)
        {
            // Draws a random index up to 100 times and takes the first colour that differs from
            // CurrentColor, so with two or more entries the gem normally changes colour after a
            // hit.
            for (var i = 0; i < 100; i++)
            {
                int r = Util.Random(0, ColorList.Count - 1);
                if (CurrentColor != ColorList[r])
                {
                    SetColor(ColorList[r], attacked, cb);
                    break;
                }
            }
        }
        else
        {
            // With a single entry the colour is set to that entry.
            SetColor(ColorList[ColorList.Count - 1], attacked, cb);
        }
    }

    void SetColor(NormalBlock.ColorType color, bool attacked, UnityAction cb = null)
    {
        CurrentColor = color;

        if (attacked)
        {

            // During a hit the new colour goes first on the gem_2 overlay that the animation uses.
            // The base gem sprite changes only when the animation raises its event, after which
            // the reset animation for the current life plays and cb runs.
            var img = transform.FindComponent<SpriteRenderer>("img/gem/gem_2");
            img.sprite = Common.Instance.LoadResource<Sprite>(SpriteMap[CurrentColor]);

            AniHelper.Play("gemstone_remove02");
            AnimationListener.SetListener(() =>
            {
                AnimationListener.ClearListener();
                img = transform.FindComponent<SpriteRenderer>("img/gem");
                img.sprite = Common.Instance.LoadResource<Sprite>(SpriteMap[CurrentColor]);
                if (Life == 2)
                    AniHelper.Play("gemstone_reset02");
                else
                    AniHelper.Play("gemstone_reset01");

                if (cb != null)
                    cb();
            });
        }
        else
        {
            var img = transform.FindComponent<SpriteRenderer>("img/gem");
            img.sprite = Common.Instance.LoadResource<Sprite>(SpriteMap[CurrentColor]);
        }
    }

    public override void OnChangedLife(bool attacked)
    {
        base.OnChangedLife(attacked);
        // A hit that leaves life plays the rock sound and the burst and then changes colour;
        // ATTACKED is cleared only in the callback that runs after the colour animation's event.
        if (attacked && Life > 0)
        {
            SoundManager.Instance.PlayEffect("obstacle_rock");

            ShowRemoveEffect();

            ChangeColor(attacked, () =>
            {
                OffState(States.ATTACKED);
            });
        }
        else if (!attacked && Life > 0)
        {
            // Without an attack, the fixed colour is reapplied if there is one, otherwise a new
            // random colour is picked, and the reset animation then matches the life.
            if (Life > 0 && _initColor != NormalBlock.ColorType.None)
                SetColor(_initColor, attacked);
            else
                ChangeColor(attacked);

            if (Life == 2)
                AniHelper.Play("gemstone_reset02");
            else
                AniHelper.Play("gemstone_reset01");
        }
    }


    public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties)
    {
        base.ApplyPropertiesBeforeStart(properties);
        var color = JsonUtil.GetString(properties, "color");
        // Each letter maps to one colour; any other value leaves _initColor as it was.
        if (color == "b")
            _initColor = NormalBlock.ColorType.Blue;
        else if (color == "g")
            _initColor = NormalBlock.ColorType.Green;
        else if (color == "p")
            _initColor = NormalBlock.ColorType.Pink;
        else if (color == "v")
            _initColor = NormalBlock.ColorType.Purple;
        else if (color == "r")
            _initColor = NormalBlock.ColorType.Red;
        else if (color == "w")
            _initColor = NormalBlock.ColorType.White;

        // If the block has already started, Init reapplies the colour and animation at once.
        if (IsStarted)
            Init();
    }

    public override void FromJsonData(IDictionary data)
    {
        base.FromJsonData(data);

        var color = JsonUtil.GetString(data, "color");
        // An empty stored id leaves CurrentColor unchanged on load; otherwise NormalBlock.ToColor
        // rebuilds it.
        if (!string.IsNullOrEmpty(color))
            CurrentColor = NormalBlock.ToColor(color);
    }

    public override Dictionary<string, object> JsonData()
    {
        var data = base.JsonData();
        // Stores the colour as its id, the form FromJsonData reads back.
        data.Add("color", NormalBlock.ToID(CurrentColor));
        return data;
    }
}
