/*
 * A crushable obstacle that, once its life reaches zero, waits briefly and then spreads stardust
 * over its own cell and the eight cells around it. Its score scales with its starting life. Its
 * reset and hit animations choose a clip by remaining life, and they run inside OnStarted
 * callbacks. Drop fixing and stacking are passed on to any block placed over it.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Paint : CrushableObstacle {
    public const string ID = "paint";

    public Paint() {
    }

    private static CryptInt _score = new CryptInt(250);
    public override int Score {
        get {
            // Rounds the base score times InitLife/DefaultLife to the nearest ten. With base 250,
            // InitLife 1 and DefaultLife 3: 250 × 0.333 = 83.3, divided by 10 is 8.33, which
            // rounds to 8, giving 80.
            return Mathf.RoundToInt(_score.Get() * (((float)InitLife / DefaultLife)) / 10) * 10;
        }
    }

    protected override void OnLifeZero(Page page, string with = null) {
        // The cell is captured before the base handler runs, so the delayed spread below works
        // from the cell the paint held when its life hit zero.
        Position pos = Position;
        base.OnLifeZero(page, with);
        // After 0.1 seconds the spread walks the 3x3 square around pos, centre included. The tween
        // targets page.transform, so killing the page's tweens also cancels the spread.
        DOVirtual.DelayedCall(0.1f, () => {
            Position offset = new Position(-1, -1);
            for (; offset.col <= 1; ++offset.col) {
                // col starts at -1 from the constructor, and row is reset for every column, which
                // gives nine cells in all.
                for (offset.row = -1; offset.row <= 1; ++offset.row) {
                    BlockContainer container = page.GetContainer(pos + offset);
                    Block block = page.GetBlock(pos + offset);
                    // A cell receives stardust only if it has a container and is either empty or
                    // holds a board block whose back is not blocked.
                    if (container!=null&&(block == null||(block!=null&&block.IsBoardBlock()&&!block.IsBlockedBack())))
                        page.StardustManager.Spread(page, pos + offset);
                }
            }
        }).SetTarget(page.transform);
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
        base.PlayRemoveAni(callback, with);
        AniHelper.Play("paint_remove01");
        SoundManager.Instance.PlayEffect("obstacle_oddryball");
        SoundManager.Instance.PlayEffect("eggmonina_m_die");
        FireScoreEvent();
        // The listener clears itself first so that it acts once: on the clip's animation event it
        // shows the second effect and reports CBID_REMOVE.
        AnimationListener.SetListener((AnimationEvent ev) => {
            AnimationListener.ClearListener();
            ShowRemoveEffect("paint_remove02");
            Callback(CBID_REMOVE);
        });
    }

    void ShowRemoveEffect(string effectId) {
        // Takes a pooled effect under the same parent, at a point built by Util.Vec3 from this
        // block's local position and 0.1. The effect goes back to the pool after one second.
        Transform effect = EffectPool.Instance.GetItem<Transform>(effectId, Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(1, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse() {
        base.OnReuse();
        OnStarted(() => { ResetAni(); });
    }

    protected override void OnEnable() {
        base.OnEnable();
        OnStarted(() => { ResetAni(); });
    }

    void ResetAni() {
        // Life 1 plays reset01. Every other life, including zero, plays reset02.
        if (Life == 1)
            AniHelper.Play("paint_reset01");
        else
            AniHelper.Play("paint_reset02");
    }

    public override void OnChangedLife(bool attacked) {
        base.OnChangedLife(attacked);
        OnStarted(() => {
            if (attacked) {
                // A hit that leaves one life plays remove02 on the block and spawns the remove01
                // effect, which is the reverse of the pairing in PlayRemoveAni. Other hits, and
                // changes not caused by an attack, only reset the clip.
                if (Life == 1) {
                    AniHelper.Play("paint_remove02");
                    SoundManager.Instance.PlayEffect("obstacle_oddryball");
                    ShowRemoveEffect("paint_remove01");
                } else
                    ResetAni();
            } else {
                ResetAni();
            }
        });
    }

    public override bool IsDropFixed() {
        if (Over!=null) return Over.IsDropFixed();
        return false;
    }

    public override bool CanSetOver(string typeid, float fixedZ) {
        if (Over != null) {
            // When a block is already over this one, the request is refused if it has the same
            // type, or if its fixedZ is not strictly below that block's FixedZ. Otherwise the
            // request is passed further up the stack.
            if (Over.TypeID == typeid || Over.FixedZ <= fixedZ) return false;
            return Over.CanSetOver(typeid, fixedZ);
        }
        // With nothing over it, the paint accepts only a lower fixedZ than its own, and only while
        // alive.
        return fixedZ<FixedZ&&State==STATE_ALIVE;
    }
}
