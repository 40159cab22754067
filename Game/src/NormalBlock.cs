/*
 * Defines the plain colored matchable block and the IMatchableBlock contract. Static tables built
 * once map each color to its type id and match-effect name, and map ids back to colors. OnAttacked
 * picks one of three removal paths: a raygun animation if the block is on fire, a short delay if
 * its type is an active goal, or the normal remove animation. Each path ends in RemoveSelf, which
 * swaps in ReservedItem when one is set, and the raygun methods show or clear a fire effect that
 * hides the sprite.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public interface IMatchableBlock
{
    bool CanMatch();
    NormalBlock.ColorType GetColor();
}

public class NormalBlock : Block, IRaygunAttackable, IMatchableBlock
{
    public const string ID_BLUE = "block_b";
    public const string ID_GREEN = "block_g";
    public const string ID_PURPLE = "block_v";
    public const string ID_PINK = "block_p";
    public const string ID_RED = "block_r";
    public const string ID_WHITE = "block_w";

    public static Dictionary<ColorType, string> RemoveEffectMap = new Dictionary<ColorType, string>();
    public static List<ColorType> Colors = new List<ColorType>();
    public static List<string> ColorIDs;
    private static Dictionary<ColorType, string> ColorMap = new Dictionary<ColorType, string>();
    private static Dictionary<string, ColorType> IdMap = new Dictionary<string, ColorType>();

    public ColorType Color;

    public string ReservedItem;

    private SpriteRenderer _img;

    private AnimationEventListener _raycastEffect;

    public bool NoSoundOneTime;

    static NormalBlock()
    {
        Colors.Add(ColorType.Blue);
        Colors.Add(ColorType.Green);
        Colors.Add(ColorType.Pink);
        Colors.Add(ColorType.Purple);
        Colors.Add(ColorType.Red);
        Colors.Add(ColorType.White);

        ColorMap.Add(ColorType.Blue, ID_BLUE);
        ColorMap.Add(ColorType.Green, ID_GREEN);
        ColorMap.Add(ColorType.Pink, ID_PINK);
        ColorMap.Add(ColorType.Purple, ID_PURPLE);
        ColorMap.Add(ColorType.Red, ID_RED);
        ColorMap.Add(ColorType.White, ID_WHITE);

        RemoveEffectMap.Add(ColorType.Blue, "effect_block_match_b");
        RemoveEffectMap.Add(ColorType.Green, "effect_block_match_g");
        RemoveEffectMap.Add(ColorType.Pink, "effect_block_match_p");
        RemoveEffectMap.Add(ColorType.Purple, "effect_block_match_v");
        RemoveEffectMap.Add(ColorType.Red, "effect_block_match_r");
        RemoveEffectMap.Add(ColorType.White, "effect_block_match_w");

        // Lists the six type ids in the dictionary's enumeration order; BlockMaker sizes and fills
        // its ended-game tables from this list.
        ColorIDs = new List<string>(ColorMap.Values);

        // The reverse map from type id to color backs IsNormalBlock and ToColor, which returns
        // None for null, empty or unknown ids.
        foreach (var kv in ColorMap)
            IdMap.Add(kv.Value, kv.Key);
    }

    public static bool IsNormalBlock(string typeid)
    {
        return IdMap.ContainsKey(typeid);
    }

    public static string ToID(ColorType color)
    {
        if (ColorMap.ContainsKey(color))
            return ColorMap[color];

        return string.Empty;
    }

    public static ColorType ToColor(string id)
    {
        if (!string.IsNullOrEmpty(id) && IdMap.ContainsKey(id))
            return IdMap[id];
        return ColorType.None;
    }

    public SpriteRenderer Image
    {
        get { return _img; }
    }

    protected override void Started()
    {
        base.Started();
        _img = GetComponentInChildren<SpriteRenderer>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _img = null;
        _raycastEffect = null;
    }

    /// <summary>
    /// Resets a pooled block: ReservedItem is cleared, sprite tweens are killed, the sprite is
    /// shown white at unit scale, and any raygun fire effect goes back to the pool.
    /// </summary>
    public override void OnReuse()
    {
        base.OnReuse();
        ReservedItem = null;
        if (_img != null)
        {
            _img.DOKill();
            _img.transform.DOKill();
            _img.gameObject.SetActive(true);
            _img.color = UnityEngine.Color.white;
            _img.transform.localScale = Vector3.one;
        }

        if (_raycastEffect != null)
        {
            EffectPool.Instance.ReleaseItem(_raycastEffect);
            _raycastEffect = null;
        }
    }

    public bool CanMatch()
    {
        if (IsHiddenBlock())
            return false;

        return State == STATE_ALIVE;
    }

    public enum ColorType
    {
        /// <summary>
        /// None = 0 is the default for a block with no color; Blue through White take the values 1
        /// to 6.
        /// </summary>
        None = 0,
        Blue,
        Green,
        Purple,
        Pink,
        Red,
        White,
    }

    public ColorType GetColor()
    {
        return Color;
    }

    public override bool CanAttack(int attackTime = -1)
    {
        if (!base.CanAttack(attackTime))
            return false;

        // A block in STATE_FIRE refuses attacks even when the base check passes.
        return !IsOnState(STATE_FIRE);
    }

    /// <summary>
    /// Passes callback to the base remove animation tagged raygun, then plays a shake effect; at
    /// the effect's animation event, the effect is released and this class's PlayRemoveAni runs
    /// without a callback.
    /// </summary>
    private void PlayRaygunAttackedAni(UnityAction callback)
    {
        base.PlayRemoveAni(callback, "raygun");
        EffectPool.Instance.GetItemAsync<AnimationEventListener>("shake_" + TypeID, (e) =>
        {
            e.AniHelper.Play("fire_block_raygun", 0);
            e.SetListener((ev) =>
            {
                e.ClearListener();
                EffectPool.Instance.ReleaseItem(e);

                PlayRemoveAni(null);
            });
        }, transform);
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        // Item-maker blocks fade out in place, with a match effect parented to the block itself,
        // and signal CBID_REMOVE once the fade ends.
        if (IsOnState(STATE_ITEM_MAKER))
        {
            SoundManager.Instance.PlayEffect("block_move");

            var removeEffect = EffectPool.Instance.GetItem<Transform>("effect_block_match", Util.Vec3(Vector3.zero, -0.01f), transform);
            _img.DOFade(0.0f, MinVelocity).OnComplete(() =>
            {
                _img.gameObject.SetActive(false);

                EffectPool.Instance.ReleaseItem(removeEffect);
                Callback(CBID_REMOVE, 1);
            });
        }
        else
        {
            // NoSoundOneTime mutes the break sound for a single removal and is cleared every time
            // this branch runs.
            if (!NoSoundOneTime)
            {
                DOVirtual.DelayedCall(0.08f, () =>
                {
                    SoundManager.Instance.PlayEffect("break_block");
                });
            }
            NoSoundOneTime = false;
            _img.gameObject.SetActive(false);

            // The effect is parented to the block's parent at the block's local position, not to
            // the block. The remove callback fires after MinVelocity seconds and the effect
            // returns to the pool after 0.5 s, each delay tied to a target through SetTarget.
            var removeEffect = EffectPool.Instance.GetItem<Transform>(RemoveEffectMap[Color], Util.Vec3(transform.localPosition, (-0.01f)), transform.parent);
            DOVirtual.DelayedCall(MinVelocity, () =>
            {
                Callback(CBID_REMOVE, 1);
            }, false).SetTarget(transform);

            DOVirtual.DelayedCall(0.5f, () =>
            {
                EffectPool.Instance.ReleaseItem(removeEffect);
            }, false).SetTarget(removeEffect.transform);
        }
    }

    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
    {
        // A refused attack on a burning block cancels the fire: the effect is pooled, STATE_FIRE
        // is cleared and the sprite is shown again.
        if (!base.OnAttacked(page, attackTime, direction, with))
        {
            if (IsOnState(STATE_FIRE))
            {
                if (_raycastEffect != null)
                {
                    EffectPool.Instance.ReleaseItem(_raycastEffect);
                    _raycastEffect = null;
                }

                OffState(STATE_FIRE);
                _img.gameObject.SetActive(true);
            }
            return false;
        }

        if (with != null)
            FireScoreEvent(page, Position, Score);

        // STATE_REMOVE is set before the fire check, so every accepted attack marks the block for
        // removal.
        OnState(STATE_REMOVE);

        // 레이건
        if (IsOnState(STATE_FIRE))
        {
            if (_raycastEffect != null)
            {
                EffectPool.Instance.ReleaseItem(_raycastEffect);
                _raycastEffect = null;
            }
            PlayRaygunAttackedAni(() =>
            {
                RemoveSelf(page);
            });
            return true;
        }

        // When this type is a goal with a positive target, the remove animation is skipped and the
        // block is removed 0.01 s later, with the delay tied to the page's transform.
        if (page.Goal.HasGoal(TypeID) && page.Goal.Get(TypeID) > 0)
        {
            SoundManager.Instance.PlayEffect("obstacle_carrot");
            DOVirtual.DelayedCall(0.01f, () =>
            {
                RemoveSelf(page);
            }, false).SetTarget(page.transform);
            return true;
        }

        PlayRemoveAni(() =>
        {
            RemoveSelf(page);
        });
        return true;
    }

    public void OnRaygunAttacked()
    {
        // The fire effect loads asynchronously: if STATE_FIRE was cleared in the meantime it goes
        // straight back to the pool, otherwise it replaces the sprite until released.
        EffectPool.Instance.GetItemAsync<AnimationEventListener>("shake_" + TypeID, (e) =>
        {
            if (IsOnState(STATE_FIRE))
            {
                _raycastEffect = e;
                _img.gameObject.SetActive(false);
            }
            else
            {
                EffectPool.Instance.ReleaseItem(e);
            }
        }, transform);
    }

    public void OnRaygunAttackReleased()
    {
        if (_raycastEffect != null)
        {
            _img.gameObject.SetActive(true);
            EffectPool.Instance.ReleaseItem(_raycastEffect);
            _raycastEffect = null;
        }
    }

    public override void RemoveSelf(Page page, bool resetPageData = true, bool noEvent = false, bool relative = false, bool release = true)
    {
        // Position, Over and Under are read before the base call. ReplaceBlock then builds the
        // reserved type in that cell with the same neighbours and their creation times, using 0
        // for a missing one; relative is forced false on this path.
        if (ReservedItem != null)
        {
            var p = Position;
            var target = ReservedItem;
            var over = Over;
            var under = Under;
            base.RemoveSelf(page, resetPageData, noEvent, false, release);
            page.ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0 : under.CreatedTime, p, target);
        }
        else
        {
            base.RemoveSelf(page, resetPageData, noEvent, relative, release);
        }
    }

    /// <summary>
    /// With an over block, the request fails for the same type or when the over block's FixedZ is
    /// at or below fixedZ; otherwise the over block decides. Without one, the block must be alive
    /// and fixedZ must be below its own FixedZ.
    /// </summary>
    public override bool CanSetOver(string typeid, float fixedZ)
    {
        if (Over != null)
        {
            if (Over.TypeID == typeid || Over.FixedZ <= fixedZ)
                return false;

            return Over.CanSetOver(typeid, fixedZ);
        }
        return fixedZ < FixedZ && State == STATE_ALIVE;
    }
}
