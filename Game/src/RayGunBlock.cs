/*
 * Runs the ray gun special block's attack. When used, it picks a color: either the one given by
 * `with` or one chosen by GetMostColor from the page's attackable normal blocks. It then
 * repeatedly scans the board with Shoot and fires a pooled lightning effect at each matching block
 * through Raycast. When a scan finds nothing more, it attacks every target still flagged and
 * removes itself. ShowReadyAni must run before ShowFireAni, because the second uses the effect the
 * first stores in _fireEffect. Page.ShotColors holds the colors that rayguns are currently firing
 * at, so GetMostColor skips them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using BlockState = Block.States;

public class RayGunBlock : SpecialBlock {

    public const string ID = "raygun";
    public const float TARGET_DELAY = 0.1f;
    public const float END_DELAY = 1.0f;
    public const float START_DELAY = 0.1f;

    /// <summary>
    /// Pooled effect set by ShowReadyAni; ShowFireAni releases it and nulls it on its first
    /// animation event.
    /// </summary>
    private AnimationEventListener _fireEffect;

    public RayGunBlock() : base() {
    }

    /// <summary>
    /// Every ray gun reports the same value, read from the shared encrypted _score.
    /// </summary>
    public override int Score {
        get {
            return _score.Get();
        }
    }

    /// <summary>
    /// Counts attackable normal blocks per color over rows 1 to 11, skipping colors in
    /// page.ShotColors. It returns None when no color is left.
    /// </summary>
    public static NormalBlock.ColorType GetMostColor(Page page) {
        Position pos = Position.Create();
        Block block;
        NormalBlock.ColorType type;
        Dictionary<NormalBlock.ColorType, int> counter = new Dictionary<NormalBlock.ColorType, int>();
        int sum = 0;
        // pos.col is not reset here, so the scan starts from whatever column Position.Create
        // gives.
        for (; pos.col < 11; ++ pos.col) {
            for (pos.row = 1; pos.row < 12; ++ pos.row) {
                block = page.GetBlock(pos);
                if (block is NormalBlock && block.CanRaygunAttack()) {
                    type = ((NormalBlock)block).Color;
                    Util.AddToDictionary(counter, type);
                    ++ counter[type];
                    ++ sum;
                }
            }
        }
        for (int i = 0; i < page.ShotColors.Count; ++ i) {
            if (counter.ContainsKey(page.ShotColors[i])) {
                sum -= counter[page.ShotColors[i]];
                counter.Remove(page.ShotColors[i]);
            }
        }

        if (counter.Count == 0) {
            return NormalBlock.ColorType.None;
        }

        // Integer average count per remaining color. For example, Red 3 and Blue 6 give 9 / 2 = 4.
        sum /= counter.Count();
        type = NormalBlock.ColorType.None;
        int diff = 99;
        // Strict < keeps the first color seen among equally close ones. In the example, Red (diff
        // 1) beats Blue (diff 2).
        foreach (var pair in counter) {
            if (Mathf.Abs(pair.Value - sum) < diff) {
                type = pair.Key;
                diff = Mathf.Abs(pair.Value - sum);
            }
        }

        // A chosen color with 10 or fewer blocks is replaced by the smallest count above 10.
        // Failing that, the largest count is used, so Red 3 / Blue 6 returns Blue.
        if (type == NormalBlock.ColorType.None || counter[type] <= 10) {
            var sorted = counter.OrderBy(pair => pair.Value);
            foreach (var pair in sorted) {
                if (pair.Value > 10) {
                    return pair.Key;
                }
            }
            return sorted.Last().Key;
        } else {
            return type;
        }
    }

    /// <summary>
    /// Marks and returns every attackable, non-hidden normal block of the color in columns 1 to 10
    /// and rows 1 to 11. The blocks come out in column-major order.
    /// </summary>
    public static List<Block> Shoot(NormalBlock.ColorType color, Page page) {
        List<Block> blocks = new List<Block>();
        Position pos = Position.Create();
        NormalBlock nb = null;
        for (pos.col = 1; pos.col < 11; ++ pos.col) {
            for (pos.row = 1; pos.row < 12; ++ pos.row) {
                nb = page.GetBlock(pos) as NormalBlock;
                if (nb != null && nb.CanAttack() && nb.Color == color && !nb.IsHiddenBlock()) {
                    nb.OnState(BlockState.RAYGUN_TARGET);
                    blocks.Add(nb);
                }
            }
        }
        return blocks;
    }

    /// <summary>
    /// Same scan as the color overload, but it matches any block by TypeID.
    /// </summary>
    public static List<Block> Shoot(string typeid, Page page) {
        List<Block> blocks = new List<Block>();
        Position pos = Position.Create();
        Block b = null;
        for (pos.col = 1; pos.col < 11; ++ pos.col) {
            for (pos.row = 1; pos.row < 12; ++ pos.row) {
                b = page.GetBlock(pos);
                if (b != null && b.CanAttack() && b.TypeID == typeid && !b.IsHiddenBlock()) {
                    b.OnState(BlockState.RAYGUN_TARGET);
                    blocks.Add(b);
                }
            }
        }
        return blocks;
    }

    /// <summary>
    /// Fires one lightning effect from raygunPos at a block. With delay 0 it fires at once.
    /// Otherwise the delayed call is tied to page.transform.
    /// </summary>
    public static void Raycast(Page page, Vector3 raygunPos, Block to, UnityAction<Block> cb, float delay = 0) {
        TweenCallback tcb = () => {
            // The target position is read when the shot fires, after any delay, not when Raycast
            // is called.
            Vector3 toPos = to.transform.localPosition;
            EffectPool.Instance.GetItemAsync<RaycastEffect>("shoot_lightning", (RaycastEffect e) => {
                e.transform.localScale = Vector3.one;
                SoundManager.Instance.PlayEffect("item_fire_raygun");
                NormalBlock nb = to as NormalBlock;
                // The first callback returns the effect to the pool. The second reports the hit
                // target to cb.
                e.Shoot(raygunPos, toPos, nb != null ? nb.Color : NormalBlock.ColorType.None, () => {
                    EffectPool.Instance.ReleaseItem(e);
                    }, () => {
                        cb.Invoke(to);
                    });
            }, Util.Vec3(Vector3.zero, 0.095f), page.BlockParent);
        };
        if (delay == 0) {
            tcb();
        } else {
            DOVirtual.DelayedCall(delay, tcb).SetTarget(page.transform);
        }
    }

    public void ShowReadyAni(UnityAction callback) {
        // The effect is parented to this block. Its callback stores it, lifts the block on z and
        // hides the block's own image before playing.
        EffectPool.Instance.GetItemAsync<AnimationEventListener>("fire_raygun", (AnimationEventListener e) => {
            _fireEffect = e;
            transform.localPosition = Util.Vec3(transform.localPosition, 0.091000006f);
            _img.gameObject.SetActive(false);
            e.AniHelper.Play("ready_raygun", 0);
            callback.Invoke();
        }, new Vector3(00, 0, -0.001f), transform);
    }

    public void ShowFireAni(UnityAction callback) {
        // Requires ShowReadyAni to have delivered _fireEffect. Otherwise this dereferences null.
        _fireEffect.AniHelper.Play("fire_raygun", 0);
        // The listener runs on the fire animation's first event and then unregisters, so the
        // callback fires once.
        _fireEffect.SetListener((AnimationEvent ev) => {
            _fireEffect.ClearListener();
            EffectPool.Instance.ReleaseItem(_fireEffect);
            _fireEffect = null;
            callback.Invoke();
        });
    }

    public override void Use(Page page, string with = null) {
        // Guards against a second use. USED_INTERNAL is set right after the base call.
        if (Used) {
            return;
        }
        base.Use(page, with);
        OnState(BlockState.USED_INTERNAL);

        // A raygun paired with a raygun only plays its animations, scores and removes itself. It
        // attacks no blocks here.
        if (IsRaygunRaygun(with)) {
            ShowReadyAni(() => {
                DOVirtual.DelayedCall(END_DELAY, () => {
                    ShowFireAni(() => {
                        Block.FireScoreEvent(page, Position, Score);
                        RemoveSelf(page, true);
                    });
                }).SetTarget(page.transform);
            });
        } else {
            NormalBlock.ColorType color = NormalBlock.ToColor(with);
            if (color == NormalBlock.ColorType.None) {
                color = GetMostColor(page);
            }
            // With no color available, the gun animates and disappears without attacking or
            // scoring.
            if (color == NormalBlock.ColorType.None) {
                ShowReadyAni(() => {
                    DOVirtual.DelayedCall(0.8f, () => {
                        ShowFireAni(() => {
                            RemoveSelf(page, true);
                        });
                    }).SetTarget(page.transform);
                });
                return;
            }
            // The color is reserved so that GetMostColor in other rayguns skips it until this one
            // finishes.
            page.ShotColors.Add(color);

            List<Block> targets = new List<Block>();

            // Counts rays still in flight. usecb waits for it to reach zero before resolving the
            // attack.
            int waitingCB = 0;
            TweenCallback usecb = null;
            AudioSource source = null; // use only 1 to optimize
            int audioId = 0;
            int audioToken = 0;
            // Time-attack levels shrink every delay and tween in this attack to 40%.
            float timeScale = Session.IsTimeAttackLevel() ? 0.4f : 1;
            // Polls about every 16 ms until all rays have landed, then waits 0.4 s scaled before
            // attacking the targets.
            usecb = () => {
                if (waitingCB > 0) {
                    DOVirtual.DelayedCall(0.016f, usecb).SetTarget(page.transform);
                    return;
                }
                DOVirtual.DelayedCall(0.4f * timeScale, () => {
                    for (int i = 0; i < targets.Count; ++i) {
                        // Only targets that still carry RAYGUNTARGET_INTERNAL are attacked, along
                        // with their containers and neighbours.
                        if (targets[i].IsOnState(BlockState.RAYGUNTARGET_INTERNAL)) {
                            IRaygunAttackable irat = targets[i] as IRaygunAttackable;
                            if (irat != null) {
                                irat.OnRaygunAttackReleased();
                            }
                            targets[i].OffState(BlockState.RAYGUN_TARGET);
                            page.AttackContainer(targets[i].Position, Time.frameCount, 0, TypeID);
                            page.SideAttack(targets[i].Position, Time.frameCount, targets[i].TypeID);
                            targets[i].OnAttacked(page, Time.frameCount, 0, TypeID);
                            page.StardustManager.Spread(page, Position, targets[i].Position, true);
                        }
                    }
                    page.AttackContainer(Position, Time.frameCount, 0, TypeID);
                    page.SideAttack(Position, Time.frameCount, NormalBlock.ToID(color));
                    // The looping sound is stopped only if its token is unchanged, meaning the
                    // sound manager has not handed that source to another effect.
                    if (source != null && SoundManager.Instance.GetToken(audioId) == audioToken) {
                        source.loop = false;
                        source.Stop();
                    }
                    ShowFireAni(() => {
                        Block.FireScoreEvent(page, Position, Score);
                        // Releases the reserved color before the block removes itself.
                        page.ShotColors.Remove(color);
                        RemoveSelf(page, true);
                    });
                }).SetTarget(page.transform);
            };

            SoundManager.Instance.PlayEffect("item_start_raygun");

            ShowReadyAni(() => {
                TweenCallback cb = null;
                // Scans for matching blocks. If any are found, it fires at them and schedules
                // another scan. When a scan finds none, it hands over to usecb after 1 s scaled.
                cb = () => {
                    List<Block> current = Shoot(color, page);
                    if (current.Count > 0) {
                        targets.AddRange(current);
                        waitingCB += current.Count;
                        int loopIdx = 0;
                        int currentLoopIdx = -1;
                        int count = 0;
                        // Tweens an index from 0 to count-1 with OutQuad easing, so the shots
                        // bunch at the start. With 5 targets, the index runs 0 to 4 over min(5 ×
                        // MinVelocity, 2.5) s scaled.
                        DOTween.To(() => {
                            return loopIdx;
                        }, (int v) => {
                            if (currentLoopIdx == v) {
                                return;
                            }
                            // One tween step can skip several indices, so every index from the
                            // last handled one up to v fires a shot.
                            for (int i = currentLoopIdx + 1; i <= v; ++i) {
                                // Each shot picks a random remaining block and removes it from
                                // current, so no block is shot twice in one scan.
                                int target = Util.Random(0, current.Count - 1);
                                Block tb = current[target];
                                current.RemoveAt(target);
                                RayGunBlock.Raycast(page, transform.localPosition, tb, (Block b) => {
                                    -- waitingCB;
                                    page.StardustManager.Spread(page, Position, b.Position, false);
                                    IRaygunAttackable irat = b as IRaygunAttackable;
                                    if (irat != null) {
                                        irat.OnRaygunAttacked();
                                    }
                                }, 0);
                                ++ count;
                            }
                            currentLoopIdx = v;
                        }, current.Count - 1, Mathf.Min(current.Count * MinVelocity, 2.5f) * timeScale).SetEase(
                            Ease.OutQuad);
                        // The next scan starts after at most 0.5 s scaled, which can fall while
                        // this scan's tween is still firing.
                        DOVirtual.DelayedCall(Mathf.Min(current.Count * MinVelocity, 0.5f) * timeScale, cb).SetTarget(page.transform);
                    } else {
                        DOVirtual.DelayedCall(1.0f * timeScale, usecb).SetTarget(page.transform);
                    }
                };
                // After a short delay, the looping sound starts and the first scan runs.
                DOVirtual.DelayedCall(START_DELAY * timeScale, () => {
                    SoundManager.Instance.GetEffect("item_loop_raygun", (AudioSource s, int targetId) => {
                        source = s;
                        if (source != null) {
                            audioId = targetId;
                            audioToken = SoundManager.Instance.GetToken(targetId);
                            source.loop = true;
                            source.Play();
                        }
                    }, -1, false);
                    cb();
                }).SetTarget(transform);
            });
        }
    }

    /// <summary>
    /// Shared by all ray guns through Score.
    /// </summary>
    private static CryptInt _score = new CryptInt(200);
}
