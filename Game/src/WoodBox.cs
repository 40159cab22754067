/*
 * A crushable obstacle that hides the block under it while it has more than one life. At one life
 * it shows that block, and the box can then match in that block's colour. Each hit plays a clip
 * and a pooled effect chosen by the remaining life. At zero life the box shows and announces the
 * under block, plays its removal, and then removes a CarrotSeed underneath or asks a Carrot to
 * check its exit. The score scales with starting life from a base of 360.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.Events;

public class WoodBox : CrushableObstacle, IMatchableBlock, IDestoryableObstacle {
    public const string ID = "woodbox";

    public WoodBox() {
    }

    private static CryptInt _score = new CryptInt(360);
    public override int Score {
        get {
            // Example: base 360 with InitLife 3 and DefaultLife 3 gives 360. With InitLife 1 of 3
            // it gives 120.
            return Mathf.RoundToInt(_score.Get() * (((float)InitLife / DefaultLife))/10) * 10;
        }
    }

    public override Block Under {
        get {
            return base.Under;
        }

        // Assigning an under block hides it once that block has started, but only if the box still
        // has more than one life at that moment.
        set {
            base.Under = value;
            if (value != null) {
                value.OnStarted(() => {
                    if (Life > 1)
                        value.gameObject.SetActive(false);
                });
            }
        }
    }

    public override bool IsHiddenBlock() {
        return Life > 1;
    }

    public bool CanMatch() {
        // The box can match only while alive with one life or less, and only when the block under
        // it can itself match. Its colour comes from that block, or None when there is none.
        if (this.State == STATE_ALIVE && this.Life <= 1 && this.Under is IMatchableBlock && ((IMatchableBlock)this.Under).CanMatch())
            return true;
        return false;
    }

    public NormalBlock.ColorType GetColor() {
        IMatchableBlock obj = this.Under as IMatchableBlock;
        if (obj != null)
            return obj.GetColor();
        return NormalBlock.ColorType.None;
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
        // An under block that is still hidden is shown and announced with Game_AddedBlock before
        // the removal clip plays.
        if (Under != null && !Under.gameObject.activeSelf) {
            Under.gameObject.SetActive(true);
            EventManager.TriggerEvent(EventName.Game_AddedBlock, Under);
        }

        base.PlayRemoveAni(callback, with);
        AniHelper.Play("woodbox_remove01");
        SoundManager.Instance.PlayEffect("obstacle_woodbox_break");
        ShowRemoveEffect();
        FireScoreEvent();
        AnimationListener.SetListener((AnimationEvent ev) => {
            AnimationListener.ClearListener();
            Callback(CBID_REMOVE);
        });
    }

    protected override void OnLifeZero(Page page, string with = null) {
        base.OnLifeZero(page, with);
        // A seed under the box plays its own removal animation. When that finishes, its container
        // is locked empty, the seed removes itself, and the container is unlocked 0.4 seconds
        // later on a tween that targets the page.
        if(Under is CarrotSeed) {
            CarrotSeed seed = (CarrotSeed)Under;
            seed.PlayRemoveAni(()=> {
                Position p = seed.Position;
                page.GetContainer(p).LockEmpty();
                seed.RemoveSelf(page, true, false, false, true);
                DOVirtual.DelayedCall(0.4f, () => {
                    page.GetContainer(p).UnlockEmpty();
                }).SetTarget(page.transform);
            }, with);
        } else if(Under is Carrot) {
            Carrot c = (Carrot)Under;
            c.CheckExit(page);
        }
    }

    void ShowRemoveEffect() {
        Transform effect = EffectPool.Instance.GetItem<Transform>("woodbox_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(0.9f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse() {
        base.OnReuse();
        ResetAni();
    }

    void ResetAni() {
        // Life 3, 2 and 1 map to reset03, reset02 and reset01. Zero or any life above three uses
        // reset04.
        if (Life == 3) {
            AniHelper.Play("woodbox_reset03");
        } else if (Life == 2) {
            AniHelper.Play("woodbox_reset02");
        } else if (Life == 1) {
            AniHelper.Play("woodbox_reset01");
        } else {
            AniHelper.Play("woodbox_reset04");
        }

        // At one life or less the under block is shown right away. Otherwise it is hidden once it
        // has started, if the life is still above one then.
        if (Life <= 1 && Under != null) {
            Under.gameObject.SetActive(true);
        } else if (Under != null) {
            Under.OnStarted(() => {
                if (Life > 1)
                    Under.gameObject.SetActive(false);
            });
        }
    }

    public override void OnChangedLife(bool attacked) {
        base.OnChangedLife(attacked);
        OnStarted(() => {
            if (attacked) {
                string sound = "obstacle_woodbox";
                String ani = null;
                // Hits that leave 3, 2 or 1 lives play remove04, remove03 or remove02.
                if (Life == 3) {
                    ani = "woodbox_remove04";
                } else if (Life == 2) {
                    ani = "woodbox_remove03";
                } else if (Life == 1) {
                    ani = "woodbox_remove02";
                }
                SoundManager.Instance.PlayEffect(sound);
                // When a hit leaves one life, a CarrotSeed underneath gets ShowSeed. Any other
                // under block is shown and announced instead.
                if (Life == 1 && Under is CarrotSeed) {
                    ((CarrotSeed)Under).ShowSeed();
                } else if (Life == 1 && Under != null) {
                    Under.gameObject.SetActive(true);
                    EventManager.TriggerEvent(EventName.Game_AddedBlock, Under);
                }

                AniHelper.Play(ani);
                ShowRemoveEffect();
            } else {
                ResetAni();
            }
        });
    }
}
