/*
 * Defines the base for board blocks that fire a special effect when attacked, and a static table
 * that turns a swapped pair of special blocks into one combined effect. An instance ignores
 * attacks for under a second after the user made it on the current move; otherwise the first
 * accepted attack calls Use, which marks it used and clears Breakable. Combine strips the
 * "_h"/"_v" suffixes from both type ids and dispatches through _combineMap. Each handler first
 * runs CombineAni, which slides b2 onto b1, and then spawns stars, rocket sweeps, bomb blasts or
 * raygun shots. Handlers lock board paths or containers before an effect and unlock them in its
 * completion callback, so every Lock call here has a matching Unlock.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public abstract class SpecialBlock : Block
{
    /// <summary>
    /// Returned by GetGoalId for every subclass, so all special kinds report the same goal id.
    /// </summary>
    public const string GoalID = "item";

    /// <summary>
    /// Keys are "&lt;first&gt;_&lt;second&gt;" built from type ids with "_h"/"_v" removed. Combine
    /// tries both orders, so each unordered pair needs one entry; the ten entries cover every pair
    /// of star, rocket, bomb and raygun, same-kind pairs included.
    /// </summary>
    public static Dictionary<string, UnityAction<Page, SpecialBlock, SpecialBlock>> _combineMap = new Dictionary<string, UnityAction<Page, SpecialBlock, SpecialBlock>>
        {
            { "star_star", CombinedStarStar },
            { "star_rocket", CombinedStarRocket },
            { "star_bomb", CombinedStarBomb },
            { "star_raygun", CombinedStarRaygun },
            { "rocket_rocket", CombinedRocketRocket },
            { "rocket_bomb", CombinedRocketBomb },
            { "rocket_raygun", CombinedRocketRaygun },
            { "bomb_bomb", CombinedBombBomb },
            { "bomb_raygun", CombinedBombRaygun },
            { "raygun_raygun", CombinedRaygunRaygun },
        };

    /// <summary>
    /// Set by Use and cleared by OnReuse; OnAttacked calls Use only while this is false, so a block
    /// is used at most once per life from the pool.
    /// </summary>
    public bool Used;
    /// <summary>
    /// Frame number at which Use ran; reset to 0 when the block is reused.
    /// </summary>
    public int UseTime;
    /// <summary>
    /// First child SpriteRenderer, looked up in Started; hidden while a raycast effect stands in
    /// for it.
    /// </summary>
    protected SpriteRenderer _img;
    /// <summary>
    /// Pooled effect shown in place of _img; whoever clears this field must first hand the effect
    /// back to EffectPool.
    /// </summary>
    protected Transform _raycastEffect;
    /// <summary>
    /// Time since level load when MadeByUser ran; 0 means the block was not made by the user, which
    /// turns off the grace check in OnAttacked.
    /// </summary>
    float _madeTime;
    int _movesWhenMade;

    public override string GetGoalId()
    {
        return GoalID;
    }

    /// <summary>
    /// Records when and on which move the user created this block. Example: made at 12.3 s on move
    /// 5, an attack at 12.9 s on move 5 is refused, while one at 13.4 s, or one on move 6, goes
    /// through.
    /// </summary>
    public void MadeByUser(int currnetMoves)
    {
        _madeTime = Time.timeSinceLevelLoad;
        _movesWhenMade = currnetMoves;
    }

    protected override void Started()
    {
        base.Started();
        // Cached once here; OnReuse, the raycast methods and OffNormalAni all use this reference,
        // so they rely on Started having run.
        _img = GetComponentInChildren<SpriteRenderer>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Drops the references so the destroyed block holds no pooled effect or renderer.
        _img = null;
        _raycastEffect = null;
    }

    /// <summary>
    /// Base behaviour shared by all special blocks: sound, used flag, frame stamp and loss of
    /// Breakable.
    /// </summary>
    public virtual void Use(Page page, string with = null)
    {
        SoundManager.Instance.PlayEffect("item_use");
        Used = true;
        UseTime = Time.frameCount;
        // Without Breakable the raygun combination's target loops skip this block, so a used
        // special is not fired a second time by them.
        OffState(States.Breakable);
    }

    /// <summary>
    /// Returns the block to a fresh state when the pool hands it out again, undoing Use, MadeByUser
    /// and any raycast or hide animation.
    /// </summary>
    public override void OnReuse()
    {
        base.OnReuse();
        Used = false;
        UseTime = 0;
        _madeTime = 0;
        
        if (_img != null)
        {
            _img.gameObject.SetActive(true);
            // Kills tweens whose target is the sprite, so an old animation cannot keep running on
            // the reused block.
            _img.DOKill();
        }
        
        // An effect left over from PlayRaycastAni goes back to the pool instead of staying
        // parented to the reused block.
        if (_raycastEffect != null)
        {
            EffectPool.Instance.ReleaseItem(_raycastEffect);
            _raycastEffect = null;
        }
    }

    /// <summary>
    /// Fetches the effect asynchronously and parents it to this block at the sprite's local
    /// position and rotation; the sprite is hidden and _raycastEffect is set only when the effect
    /// arrives, not when this call returns.
    /// </summary>
    protected void PlayRaycastAni(string effectId)
    {
        EffectPool.Instance.GetItemAsync<Transform>(effectId, (e) =>
        {
            e.transform.localScale = Vector3.one;
            // The pooled effect replaces the sprite visually; StopRaycastAni or OnReuse shows the
            // sprite again.
            _img.gameObject.SetActive(false);
            _raycastEffect = e;
        }, _img.transform.localPosition, _img.transform.localRotation, transform);
    }

    /// <summary>
    /// Does nothing until the effect from PlayRaycastAni has arrived, because the sprite is only
    /// restored while an effect is held.
    /// </summary>
    protected void StopRaycastAni()
    {
        if (_raycastEffect != null)
        {
            _img.gameObject.SetActive(true);
            EffectPool.Instance.ReleaseItem(_raycastEffect);
            _raycastEffect = null;
        }
    }

    /// <summary>
    /// Unlike StopRaycastAni, this leaves the sprite hidden; only OnReuse shows it again.
    /// </summary>
    public void OffNormalAni()
    {
        _img.gameObject.SetActive(false);
        if (_raycastEffect != null)
        {
            EffectPool.Instance.ReleaseItem(_raycastEffect);
            _raycastEffect = null;
        }
    }

    /// <summary>
    /// Adds a time rule to the base check: an attack stamped before this block's CreatedTime is
    /// refused, while -1 means the attack carries no time. Example: with CreatedTime 200,
    /// attackTime 198 returns false and 200 or 250 return true.
    /// </summary>
    public override bool CanAttack(int attackTime = -1)
    {
        if (!base.CanAttack(attackTime))
        {
            return false;
        }

        if (attackTime > -1 && attackTime < CreatedTime)
        {
            return false;
        }
        
        return true;
    }

    public override bool CanSetOver(string typeid, float fixedZ)
    {
        // Walks the chain of blocks stacked on top of this one and answers for the topmost.
        if (Over != null)
        {
            // A block of the same type, or an Over whose FixedZ is at or below the requested one,
            // stops the placement. Example: Over "ice" with FixedZ 2 refuses typeid "ice" and also
            // fixedZ 3, but for another type with fixedZ 1 it asks Over in turn.
            if (Over.TypeID == typeid || Over.FixedZ <= fixedZ)
            {
                return false;
            }
            else
            {
                return Over.CanSetOver(typeid, fixedZ);
            }
        }
        else if (fixedZ < FixedZ && State == States.Normal)
        {
            // With nothing on top, placement needs a lower fixedZ than this block's and the Normal
            // state. Example: FixedZ 5 with fixedZ 1 in state Normal returns true.
            return true;
        }
        return false;
    }

    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
    {
        // Grace check: a user-made block ignores attacks for under one second while the move count
        // is unchanged, returning false before any base handling.
        if (_madeTime > 0 && _movesWhenMade == page.GameManager.Moves && Time.timeSinceLevelLoad - _madeTime < 1)
        {
            return false;
        }
        // The link argument is not forwarded to the base call.
        if (!base.OnAttacked(page, attackTime, direction, with))
        {
            return false;
        }
        // Returns true even when the block was already used, as long as the base accepted the
        // attack.
        if (!Used)
        {
            Use(page, with);
        }
        return true;
    }

    /// <summary>
    /// Example: "rocket_h" with "bomb" gives "rocket_bomb", which is found directly; "bomb" with
    /// "rocket_v" gives "bomb_rocket", which is missing, so the reversed key "rocket_bomb" is used.
    /// The handler always receives b1 and b2 in their original order, and a pair with no entry does
    /// nothing.
    /// </summary>
    public static void Combine(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        // Replace removes "_h" and "_v" anywhere in the id, not only at its end.
        var f1 = b1.TypeID.Replace("_h", string.Empty).Replace("_v", string.Empty);
        var f2 = b2.TypeID.Replace("_h", string.Empty).Replace("_v", string.Empty);

        if (_combineMap.ContainsKey(f1 + "_" + f2))
        {
            _combineMap[f1 + "_" + f2](page, b1, b2);
        }
        else if (_combineMap.ContainsKey(f2 + "_" + f1))
        {
            _combineMap[f2 + "_" + f1](page, b1, b2);
        }
    }

    /// <summary>
    /// Both blocks go to Attacking, then b2 slides onto b1 over 0.35 s with InQuart easing; sound,
    /// optional score and the callback run only once the slide ends.
    /// </summary>
    public static void CombineAni(Page page, SpecialBlock b1, SpecialBlock b2, TweenCallback callback)
    {
        b1.OnState(States.Attacking);
        b2.OnState(States.Attacking);
        b2.transform.DOLocalMove(b1.transform.localPosition, 0.35f)
            .SetEase(Ease.InQuart)
            .OnComplete(() =>
            {
                SoundManager.Instance.PlayEffect("item_combi");

                // Weekly tour mode shows a score at b1, shifted right by 0.4 of a cell unless b1
                // sits in column 10.
                if (Session.IsWeeklyTourMode())
                {
                    var p = b1.transform.localPosition;
                    if (b1.Position.col != 10)
                    {
                        p.x += Size.x * 0.4f;
                    }
                    // Example: scores 500 and 500 give (500 + 500) * 3 = 3000; a raygun pair is
                    // raised to at least 3000.
                    var score = (b1.Score + b2.Score) * 3;
                    if (b1 is RayGunBlock && b2 is RayGunBlock)
                    {
                        score = Mathf.Max(score, 3000);
                    }
                    Block.FireScoreEvent(page, p, score);
                }

                if (callback != null)
                {
                    callback();
                }
            });
    }

    /// <summary>
    /// Spawns one pooled "star" after the delay. Once it has started and its ready animation ends,
    /// it chases the targets that StarGuide.Get picks from the origin cell, and it goes back to the
    /// pool when the chase ends.
    /// </summary>
    public static void GenStarStar(float delay, Page page, Position from, Transform parent, Vector3 position)
    {
        // Targeting page.transform links the delayed call to the page, so killing the page's
        // tweens also drops stars that have not spawned yet.
        DOVirtual.DelayedCall(delay, () =>
        {
            var star = BlockPool.Instance.GetItem<StarBlock>("star", parent);
            star.transform.localPosition = Util.Vec3(position);
            star.OnStarted((target) =>
            {
                star.transform.localPosition = Util.Vec3(position);
                star.ShowReadyAni(() =>
                {
                    SoundManager.Instance.PlayEffect("item_gen_star");
                    star.Chase(page, StarGuide.Get(page, from),
                        (p, toBlock) =>
                        {
                            // Targets outside the board are skipped without any attack or
                            // stardust.
                            if (!Page.IsInBoard(p))
                            {
                                return;
                            }
                            // Stardust is spread twice around the hit, with false before the
                            // attacks and with the default argument after them.
                            page.StardustManager.Spread(page, from, p, false);
                            page.AttackContainer(p, Time.frameCount, 0, star.TypeID);
                            if (toBlock != null && toBlock.CanAttack())
                            {
                                toBlock.OnAttacked(page, Time.frameCount, 0, star.TypeID);
                            }
                            page.StardustManager.Spread(page, from, p);
                        },
                        () =>
                        {
                            BlockPool.Instance.ReleaseItem(star);
                        });
                });
            });
        }).SetTarget(page.transform);
    }

    /// <summary>
    /// Star and star: after the slide both cells are attacked and a radius-1 cube blast centred on
    /// b1 is started. When the blast finishes, three stars are launched and both blocks are removed
    /// 1.1 s later.
    /// </summary>
    public static void CombinedStarStar(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombineAni(page, b1, b2, () =>
        {
            // These attack calls pass no source id, unlike the star hits, which pass the star's
            // TypeID.
            page.AttackContainer(b1.Position, Time.frameCount, 0);
            page.AttackContainer(b2.Position, Time.frameCount, 0);
            var p1 = b1.Position;
            var p2 = b2.Position;
            var pos = b1.transform.localPosition;
            EffectPool.Instance.GetItemAsync<Transform>("fire_rocket_bomb", (e) =>
            {
                BombBlock.LockPathCube(page, p1);
                // The blast gets stardust if either original cell can yield it.
                BombBlock.EffectCube(page, p1, 1, page.StardustManager.CanGet(page, p1) || page.StardustManager.CanGet(page, p2), 
                    () =>
                    {
                        BombBlock.UnlockPathCube(page, p1);
                        // Delays are i * 0.4 - i * 0.05 = i * 0.35, so the stars start at 0, 0.35
                        // and 0.7 s.
                        for (var i = 0; i < 3; i++)
                        {
                            GenStarStar(i * 0.4f - i * 0.05f, page, b1.Position, b1.transform.parent, b1.transform.localPosition);
                        }
                        b1.DelayedRemoveSelf(1.1f, page);
                        b2.DelayedRemoveSelf(1.1f, page);
                    });

                // The blast effect goes back to the pool 1 s after it arrived, independent of when
                // the blast itself completes.
                DOVirtual.DelayedCall(1.0f, () =>
                {
                    EffectPool.Instance.ReleaseItem(e);
                }).SetTarget(page.transform);

            }, Util.Vec3(pos), page.BlockParent);
        });
    }

    /// <summary>
    /// Like GenStarStar, but uses the "starrocket" star and launches at once. At each in-board cell
    /// it reaches, it fires a rocket in the given direction with both side flags set, and that path
    /// stays locked until the rocket effect completes.
    /// </summary>
    static void GenStarRocket(Page page, Position from, Transform fromTransform, RocketBlock.DirectionType direction, UnityAction cb)
    {
        var fromPos = fromTransform.localPosition;
        var star = BlockPool.Instance.GetItem<StarBlock>("starrocket", fromTransform.parent);
        // fromPos is read before the start callback, so the star still appears where the source
        // block was even after the caller removes that block.
        star.OnStarted((target) =>
        {
            StarBlock.Fire(page, from);
            star.transform.localPosition = Util.Vec3(fromPos);
            star.ShowReadyAni(() =>
            {
                star.Chase(page, StarGuide.Get(page, from),
                    (p, toBlock) =>
                    {
                        // cb runs for every cell the chase reports, including cells outside the
                        // board, where nothing else happens.
                        if (!Page.IsInBoard(p))
                        {
                            cb();
                            return;
                        }   

                        page.StardustManager.Spread(page, from, p, false);

                        if (toBlock != null && toBlock.CanAttack())
                        {
                            toBlock.OnAttacked(page, Time.frameCount, 0, StarBlock.ID);
                        }
                        
                        page.StardustManager.Spread(page, from, p);

                        SoundManager.Instance.PlayEffect("item_use");
                                
                        // The rocket's path is locked before its effect starts and unlocked in the
                        // effect's completion callback.
                        RocketBlock.LockPath(page, p, direction);
                        RocketBlock.EffectParams ep = RocketBlock.EffectParams.Create(page, p, direction, () =>
                        {
                            RocketBlock.UnlockPath(page, p, direction);
                        });
                        ep.stardust = page.StardustManager.CanGet(page, from);
                        ep.side1 = true;
                        ep.side2 = true;
                            
                        RocketBlock.Effect(ep);
                        // cb runs right after the rocket is launched, not when the rocket
                        // finishes.
                        cb();
                    },
                    () =>
                    {
                        BlockPool.Instance.ReleaseItem(star);
                    });
            });
        });
    }
    
    /// <summary>
    /// Star and rocket: the rocket's direction decides the sweep that the travelling star fires;
    /// both cells are kept locked empty until GenStarRocket reports back.
    /// </summary>
    public static void CombinedStarRocket(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        // One of the pair must be a RocketBlock; the "star_rocket" key ensures this, and
        // rocket.Direction would fail otherwise.
        var rocket = b1 as RocketBlock;
        if (rocket == null)
        {
            rocket = b2 as RocketBlock;
        }
        CombineAni(page, b1, b2, () =>
        {
            page.AttackContainer(b1.Position, Time.frameCount, 0);
            page.AttackContainer(b2.Position, Time.frameCount, 0);

            var c1 = page.GetContainer(b1.Position);
            var c2 = page.GetContainer(b2.Position);
            
            // Locked before any removal and unlocked only in the callback passed to GenStarRocket.
            c1.LockEmpty();
            c2.LockEmpty();
            
            GenStarRocket(page, b1.Position, b1.transform, rocket.Direction, () =>
            {
                c1.UnlockEmpty();
                c2.UnlockEmpty();
            });

            // Both blocks are removed as soon as the star is requested, without waiting for it.
            b1.RemoveSelf(page, true);
            b2.RemoveSelf(page, true);
        });
    }

    /// <summary>
    /// Same flow as GenStarRocket, but each in-board cell the "starbomb" star reaches gets a
    /// radius-2 bomb blast of kind "bomb".
    /// </summary>
    static void GenStarBomb(Page page, Position from, Transform fromTransform, UnityAction cb)
    {
        var fromPos = fromTransform.localPosition;
        
        var star = BlockPool.Instance.GetItem<StarBlock>("starbomb", fromTransform.parent);
        star.OnStarted((target) =>
        {
            StarBlock.Fire(page, from);
            star.transform.localPosition = Util.Vec3(fromPos);
            
            star.ShowReadyAni(() =>
            {
                star.Chase(page, StarGuide.Get(page, from),
                    (p, toBlock) =>
                    {
                        if (!Page.IsInBoard(p))
                        {
                            cb();
                            return;
                        }

                        page.StardustManager.Spread(page, from, p, false);

                        if (toBlock != null && toBlock.CanAttack())
                        {
                            toBlock.OnAttacked(page, Time.frameCount, 0, StarBlock.ID);
                        }
                        
                        page.StardustManager.Spread(page, from, p);
                        
                        SoundManager.Instance.PlayEffect("item_use");

                        // The radius 2 passed to LockPath matches the radius passed to Effect and
                        // UnlockPath, so the same area is locked and freed.
                        BombBlock.LockPath(page, p, 2);
                        BombBlock.Effect(page, p, 2, page.StardustManager.CanGet(page, from), () =>
                        {
                            // Game_UsedBomb is raised with 0 here and for the rocket-bomb blast,
                            // and with 1 only for the bomb-bomb blast.
                            EventManager.TriggerEvent(EventName.Game_UsedBomb, 0);
                            BombBlock.UnlockPath(page, p, 2);
                        }, "bomb");
                               
                        cb();
                    },
                    () =>
                    {
                        BlockPool.Instance.ReleaseItem(star);
                    }, true);
            });
        });
    }

    /// <summary>
    /// Star and bomb: same flow as CombinedStarRocket, with GenStarBomb's blasts instead of
    /// rockets.
    /// </summary>
    public static void CombinedStarBomb(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombineAni(page, b1, b2, () =>
        {
            page.AttackContainer(b1.Position, Time.frameCount, 0);
            page.AttackContainer(b2.Position, Time.frameCount, 0);
            
            var c1 = page.GetContainer(b1.Position);
            var c2 = page.GetContainer(b2.Position);
            
            c1.LockEmpty();
            c2.LockEmpty();
            
            GenStarBomb(page, b1.Position, b1.transform, () =>
            {
                c1.UnlockEmpty();
                c2.UnlockEmpty();
            });

            b1.RemoveSelf(page, true);
            b2.RemoveSelf(page, true);
        });
    }

    /// <summary>
    /// Raygun combined with star, rocket or bomb. The raygun shoots every block of the board's most
    /// common colour, turns each plain hit into a new genTypeID block (a random horizontal or
    /// vertical rocket for "rocket"), and finally sets all of them off. Star targets go off in the
    /// same frame; the others go off one every 0.3 s.
    /// </summary>
    public static void CombinedRaygunSpecial(Page page, SpecialBlock b1, SpecialBlock b2, string genTypeID)
    {
        var from = b1.Position;
        
        // Time-attack levels scale every delay and tween duration below by 0.3; for example, the
        // 0.3 s gap between detonations becomes 0.09 s.
        var timeScale = Session.IsTimeAttackLevel() ? 0.3f : 1.0f;
        
        CombineAni(page, b1, b2, () =>
        {
            // Works out which of the pair is the raygun, since either b1 or b2 may be; other is
            // hidden once the ready animation ends.
            RayGunBlock raygun = b1 as RayGunBlock;
            var other = b2;
            if (raygun == null)
            {
                raygun = b2 as RayGunBlock;
                other = b1;
            }
            
            SoundManager.Instance.PlayEffect("item_start_raygun");

            raygun.ShowReadyAni(() =>
            {
                other.gameObject.SetActive(false);
                NormalBlock.ColorType color = RayGunBlock.GetMostColor(page);
                // With no colour to shoot, both blocks are removed and nothing else happens.
                if (color == NormalBlock.ColorType.None)
                {
                    b1.RemoveSelf(page, true);
                    b2.RemoveSelf(page, true);
                    return;
                }
                
                // The colour stays in page.ShotColors until the fire animation at the end removes
                // it.
                page.ShotColors.Add(color);
                
                // Filled by raycast hits, including the new blocks created on them; read by the
                // star branch and consumed from the end by useOne.
                List<Block> targets = new List<Block>();
                TweenCallback useOne = null;
                // Takes the last target and, if it is Breakable, attacks it and schedules itself
                // again after 0.3 * timeScale. Non-breakable or unattackable targets are skipped
                // at once by a direct recursive call, and the chain stops when the list is empty.
                useOne = () =>
                {
                    if (targets.Count > 0)
                    {
                        var useBlock = targets[targets.Count - 1];
                        targets.RemoveAt(targets.Count - 1);
                        // Blocks that already lost Breakable, such as specials that ran Use, are
                        // skipped.
                        if (useBlock.IsOnState(States.Breakable))
                        {
                            useBlock.OffState(States.Attacked);
                            var raygunattackable = useBlock as IRaygunAttackable;
                            if (raygunattackable != null)
                            {
                                raygunattackable.OnRaygunAttackReleased();
                            }
                            // Normal blocks also get their container and neighbours attacked with
                            // the raygun id; other blocks get only OnAttacked with no source id.
                            if (useBlock is NormalBlock)
                            {
                                page.AttackContainer(useBlock.Position, Time.frameCount, 0, RayGunBlock.ID);
                                page.SideAttack(useBlock.Position, Time.frameCount);
                                useBlock.OnAttacked(page, Time.frameCount, 0, RayGunBlock.ID);
                                DOVirtual.DelayedCall(0.3f * timeScale, useOne).SetTarget(page.transform);
                            }
                            else if (useBlock.CanAttack())
                            {
                                useBlock.OnAttacked(page, Time.frameCount, 0);
                                DOVirtual.DelayedCall(0.3f * timeScale, useOne).SetTarget(page.transform);
                            }
                            else
                            {
                                useOne();
                            }
                        }
                        else
                        {
                            useOne();
                        }
                    }
                };

                // Counts raycasts that have been launched but have not yet landed; usecb waits
                // until it drops to zero.
                var waitingCB = 0;
                TweenCallback usecb = null;
                AudioSource source = null;
                // Id and token recorded when the loop sound starts, so the loop is stopped later
                // only if SoundManager still reports the same token for that id.
                int audioId = 0;
                int audioToken = 0;
                usecb = () =>
                {
                    // Polls every 0.016 s until all raycasts have landed and targets is complete.
                    if (waitingCB > 0)
                    {
                        DOVirtual.DelayedCall(0.016f, usecb).SetTarget(page.transform);
                        return;
                    }
                    // After a 0.4 * timeScale pause the targets are set off, the raygun's own cell
                    // is attacked, the loop sound ends and the fire animation removes both blocks.
                    DOVirtual.DelayedCall(0.4f * timeScale, () =>
                    {
                        // Star targets all go off in this one loop; each Breakable one loses
                        // Raygun and Attacked first and is then attacked like in useOne, but
                        // without a source id on OnAttacked.
                        if (genTypeID == "star")
                        {
                            for (var i = 0; i < targets.Count; i++)
                            {
                                if (targets[i].IsOnState(States.Breakable))
                                {
                                    var raygunattackable = targets[i] as IRaygunAttackable;
                                    if (raygunattackable != null)
                                    {
                                        raygunattackable.OnRaygunAttackReleased();
                                    }
                                    targets[i].OffState(States.Raygun | States.Attacked);
                                    if (targets[i] is NormalBlock)
                                    {
                                        page.AttackContainer(targets[i].Position, Time.frameCount, 0, RayGunBlock.ID);
                                        page.SideAttack(targets[i].Position, Time.frameCount);
                                        targets[i].OnAttacked(page, Time.frameCount, 0);
                                    }
                                    else if (targets[i].CanAttack())
                                    {
                                        targets[i].OnAttacked(page, Time.frameCount, 0);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other kinds only lose the Raygun state here; useOne then sets them
                            // off one by one while the fire animation plays.
                            for (var i = 0; i < targets.Count; i++)
                            {
                                targets[i].OffState(States.Raygun);
                            }
                            useOne();
                        }
                        page.AttackContainer(raygun.Position, Time.frameCount, 0, RayGunBlock.ID);
                        page.SideAttack(raygun.Position, Time.frameCount);

                        // A changed token means the source no longer plays this loop, so it is
                        // left alone.
                        if (source != null && SoundManager.Instance.GetToken(audioId) == audioToken)
                        {
                            source.loop = false;
                            source.Stop();
                        }

                        raygun.ShowFireAni(() =>
                        {
                            b1.RemoveSelf(page, true);
                            b2.RemoveSelf(page, true);
                            page.ShotColors.Remove(color);
                        });
                    }).SetTarget(page.transform);
                };

                // One shooting round: Shoot returns the current targets of the colour. Each is
                // shot once, then cb is scheduled again, and rounds repeat until a round finds
                // nothing and hands over to usecb after 1 s.
                TweenCallback cb = null;
                cb = () =>
                {
                    // Reports come from raycast callbacks that land later, so waitingCB is raised
                    // right away by the whole batch size.
                    var ret = RayGunBlock.Shoot(color, page);
                    if (ret.Count > 0)
                    {
                        targets.AddRange(ret);
                        
                        waitingCB += ret.Count;

                        var loopIdx = 0;
                        var currentLoopIdx = -1;
                        var count = 0;
                        // Tweens an integer index from 0 to ret.Count - 1 with OutCubic easing,
                        // over ret.Count * MinVelocity seconds capped at 2.5, times timeScale. The
                        // setter fires every index from the last one handled up to the new value,
                        // so no shot is lost when the tween skips a step.
                        DOTween.To(() =>
                        {
                            return loopIdx;
                        }, (v) =>
                        {
                            if (currentLoopIdx == v)
                            {
                                return;
                            }
                            
                            // Example with 4 targets: a first value of 0 fires index 0; a jump to
                            // 2 fires 1 and 2; the final value 3 fires 3. Each shot takes a random
                            // remaining entry and removes it, so the order is random and no block
                            // is shot twice.
                            for (var i = currentLoopIdx + 1; i <= v; i++)
                            {
                                var idx = Util.Random(0, ret.Count - 1);
                                var shotTarget = ret[idx];
                                ret.RemoveAt(idx);

                                RayGunBlock.Raycast(page, raygun.transform.localPosition, shotTarget, (b) =>
                                {
                                    // Runs when the ray lands; the landed block b may differ from
                                    // shotTarget as passed to Raycast, so b is used below.
                                    waitingCB--;
                                    page.StardustManager.Spread(page, from, b.Position, false);
                                    // A block with nothing on top is replaced by a new special
                                    // block in its cell. A covered block stays and is only told it
                                    // was hit by the raygun.
                                    if (b.Over == null)
                                    {
                                        SpecialBlock newTarget = null;
                                        if (genTypeID == "rocket")
                                        {
                                            // For "rocket" the orientation is chosen at random per
                                            // hit: horizontal when Util.Random returns 0, vertical
                                            // otherwise.
                                            newTarget = BlockPool.Instance.GetItem<SpecialBlock>(Util.Random(0, 1) == 0 ? "rocket_h" : "rocket_v", b.transform.parent);
                                        }
                                        else
                                        {
                                            newTarget = BlockPool.Instance.GetItem<SpecialBlock>(genTypeID, b.transform.parent);
                                        }
                                        var p = b.Position;
                                        // The new block takes over the old one's state and sits at
                                        // its position, but at its own FixedZ depth, before the
                                        // old block is removed and the cell reassigned.
                                        newTarget.State = b.State;
                                        newTarget.transform.localPosition = Util.Vec3(b.transform.localPosition, newTarget.FixedZ);
                                        b.RemoveSelf(page, true);
                                        page.SetBlock(p, newTarget);
                                        newTarget.OnStarted((t) =>
                                        {
                                            ((SpecialBlock)t).PlayInitAni(() =>
                                            {
                                                var raygunattackable = newTarget as IRaygunAttackable;
                                                if (raygunattackable != null)
                                                {
                                                    raygunattackable.OnRaygunAttacked();
                                                }
                                            });
                                        });
                                        // The new block is added at once; its OnRaygunAttacked
                                        // call waits for its init animation.
                                        targets.Add(newTarget);
                                    }
                                    else
                                    {
                                        // For a covered block the hit notice is sent at once and
                                        // the block itself becomes the target.
                                        var raygunattackable = b as IRaygunAttackable;
                                        if (raygunattackable != null)
                                        {
                                            raygunattackable.OnRaygunAttacked();
                                        }
                                        targets.Add(b);
                                    }
                                });
                                count++;
                            }

                            currentLoopIdx = v;
                        }, ret.Count - 1, Mathf.Min(ret.Count * MinVelocity, 2.5f) * timeScale).SetEase(Ease.OutCubic);
                        DOVirtual.DelayedCall(0.1f * count * timeScale, cb).SetTarget(page.transform);
                    }
                    else
                    {
                        DOVirtual.DelayedCall(1.0f * timeScale, usecb).SetTarget(page.transform);
                    }
                };
                // The looping raygun sound is requested 0.1 * timeScale s in, and the first
                // shooting round starts straight after the request.
                DOVirtual.DelayedCall(0.1f * timeScale, () =>
                {
                    SoundManager.Instance.GetEffect("item_loop_raygun", (s, targetId) =>
                    {
                        source = s;
                        if (source != null)
                        {
                            audioId = targetId;
                            audioToken = SoundManager.Instance.GetToken(targetId);
                            source.loop = true;
                            source.Play();   
                        }
                    });
                    cb();
                }).SetTarget(page.transform);
            });
        });
    }

    public static void CombinedStarRaygun(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombinedRaygunSpecial(page, b1, b2, "star");
    }

    /// <summary>
    /// Rocket and rocket: a horizontal and a vertical sweep both start from b1's cell with both
    /// side flags, the vertical one 0.3 s later. Containers and paths are released only after both
    /// sweeps finish.
    /// </summary>
    public static void CombinedRocketRocket(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        var useTime = Time.frameCount;
        CombineAni(page, b1, b2, () =>
        {
            var p1 = b1.Position;
            var p2 = b2.Position;
            // Completion counter for the two sweeps; the second call to cb brings it to 0 and does
            // the unlocking.
            var count = 2;
            UnityAction cb = () =>
            {
                count--;
                if (count == 0)
                {
                    page.GetContainer(p1).UnlockEmpty();
                    page.GetContainer(p2).UnlockEmpty();

                    RocketBlock.UnlockPath(page, p1, RocketBlock.DirectionType.Horizontal);
                    RocketBlock.UnlockPath(page, p1, RocketBlock.DirectionType.Vertical);
                }
            };

            // The horizontal ready animation plays at b1 and the vertical one at b2, both at z
            // 0.1; the sweeps themselves both start from p1.
            var worldPos = b1.transform.localPosition;
            worldPos.z = 0.1f;
            RocketBlock.ShowReadyAni(page.BlockParent, RocketBlock.DirectionType.Horizontal, worldPos, Vector3.one, null);
            worldPos = b2.transform.localPosition;
            worldPos.z = 0.1f;

            b1.RemoveSelf(page, true);
            b2.RemoveSelf(page, true);
            
            page.GetContainer(p1).LockEmpty();
            page.GetContainer(p2).LockEmpty();
            
            // Paths are locked only when the vertical ready animation ends, just before the sweeps
            // start.
            RocketBlock.ShowReadyAni(page.BlockParent, RocketBlock.DirectionType.Vertical, worldPos, Vector3.one, () =>
            {
                RocketBlock.LockPath(page, p1, RocketBlock.DirectionType.Horizontal);
                RocketBlock.LockPath(page, p1, RocketBlock.DirectionType.Vertical);
                var ep = RocketBlock.EffectParams.Create(page, p1, RocketBlock.DirectionType.Horizontal, cb);
                ep.stardust = page.StardustManager.CanGet(page, p1);
                ep.side1 = true;
                ep.side2 = true;
                RocketBlock.Effect(ep);
        
                ep = RocketBlock.EffectParams.Create(page, p1, RocketBlock.DirectionType.Vertical, cb);
                ep.stardust = page.StardustManager.CanGet(page, p1);
                // Only the vertical sweep gets a delay; the horizontal one starts at once.
                ep.delay = 0.3f;
                ep.side1 = true;
                ep.side2 = true;
                RocketBlock.Effect(ep);
            });
        });
    }

    /// <summary>
    /// Rocket and bomb: a radius-1 cube blast at b1's cell plus up to six sweeps. Vertical sweeps
    /// start at p1 offset by Position(i,0) and horizontal sweeps at offsets Position(0,i), for i
    /// from -1 to 1, skipping cells outside the board.
    /// </summary>
    public static void CombinedRocketBomb(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        var useTime = Time.frameCount;
        CombineAni(page, b1, b2, () =>
        {
            // Both blocks are hidden at once but removed only when the large rocket ready
            // animation ends.
            b1.gameObject.SetActive(false);
            b2.gameObject.SetActive(false);

            var p1 = b1.Position;
            var p2 = b2.Position;

            page.GetContainer(p1).LockEmpty();
            page.GetContainer(p2).LockEmpty();

            var pos = b1.transform.localPosition;

            // The cube path is locked before the effect loads and unlocked when the cube blast
            // completes.
            BombBlock.LockPathCube(page, p1);
            
            EffectPool.Instance.GetItemAsync<Transform>("fire_rocket_bomb", (e) =>
            {
                BombBlock.EffectCube(page, p1, 1, page.StardustManager.CanGet(page, p1) || page.StardustManager.CanGet(page, p2), 
                    () =>
                    {
                        EventManager.TriggerEvent(EventName.Game_UsedBomb, 0);
                        BombBlock.UnlockPathCube(page, p1);
                    });

                DOVirtual.DelayedCall(1.0f, () =>
                {
                    EffectPool.Instance.ReleaseItem(e);
                }).SetTarget(page.transform);

            }, Util.Vec3(pos), page.BlockParent);


            RocketBlock rocket = b1 as RocketBlock;
            if (rocket == null)
            {
                rocket = b2 as RocketBlock;
            }

            // Counts the sweeps started; the last sweep to finish unlocks every path locked below,
            // with the same in-board offsets.
            var totalCount = 0;
            UnityAction cb = () =>
            {
                totalCount--;
                if (totalCount == 0)
                {
                    for (var i = -1; i <= 1; i ++)
                    {
                        if (!Page.IsInBoard(p1 + new Position(i, 0)))
                        {
                            continue;
                        }
                        RocketBlock.UnlockPath(page, p1 + new Position(i, 0), RocketBlock.DirectionType.Vertical);
                    }
                    for (var i = -1; i <= 1; i++)
                    {
                        if (!Page.IsInBoard(p1 + new Position(0, i)))
                        {
                            continue;
                        }
                        RocketBlock.UnlockPath(page, p1 + new Position(0, i), RocketBlock.DirectionType.Horizontal);
                    }
                }
            };

            var count = 0;
            // Paths are locked for the same in-board offsets that later get sweeps, so each lock
            // has a matching unlock in cb.
            for (var i = -1; i <= 1; i ++)
            {
                if (!Page.IsInBoard(p1 + new Position(i, 0)))
                {
                    continue;
                }
                RocketBlock.LockPath(page, p1 + new Position(i, 0), RocketBlock.DirectionType.Vertical);
            }

            count = 0;
            for (var i = -1; i <= 1; i++)
            {
                if (!Page.IsInBoard(p1 + new Position(0, i)))
                {
                    continue;
                }
                RocketBlock.LockPath(page, p1 + new Position(0, i), RocketBlock.DirectionType.Horizontal);
            }

            var worldPos = b1.transform.localPosition;
            worldPos.z = 0.1f;
            // The ready animation uses the rocket's own direction at double scale; the containers
            // are unlocked when it ends, while the sweeps are still running.
            RocketBlock.ShowReadyAni(page.BlockParent, rocket.Direction, worldPos, new Vector3(2, 2, 1), () =>
            {
                b1.RemoveSelf(page, true);
                b2.RemoveSelf(page, true);

                page.GetContainer(p1).UnlockEmpty();
                page.GetContainer(p2).UnlockEmpty();

                count = 0;
                // All six sweeps share the frame at which the ready animation ended as their
                // attack time.
                useTime = Time.frameCount;
                for (var i = -1; i <= 1; i++)
                {
                    if (!Page.IsInBoard(p1 + new Position(i, 0)))
                    {
                        continue;
                    }
                    var ep = RocketBlock.EffectParams.Create(page, p1 + new Position(i, 0), RocketBlock.DirectionType.Vertical, cb);
                    ep.stardust = page.StardustManager.CanGet(page, p1);
                    // Within each group the delays are 0.3, 0.6 and 0.9 s for the in-board offsets
                    // in order, since count restarts at 0 for each group.
                    ep.delay = ++count * 0.3f;
                    ep.side1 = i == -1;
                    ep.side2 = i == 1;
                    ep.useTime = useTime;
                    RocketBlock.Effect(ep);
                    ++totalCount;
                }

                count = 0;
                for (var i = -1; i <= 1; i++)
                {
                    if (!Page.IsInBoard(p1 + new Position(0, i)))
                    {
                        continue;
                    }
                    var ep = RocketBlock.EffectParams.Create(page, p1 + new Position(0, i), RocketBlock.DirectionType.Horizontal, cb);
                    ep.stardust = page.StardustManager.CanGet(page, p1);
                    ep.delay = ++count * 0.3f;
                    // Only the outer lines show a side effect, on their outer side; the mapping of
                    // side1 and side2 to -1 and 1 is swapped between the vertical and horizontal
                    // groups.
                    ep.side1 = i == 1;
                    ep.side2 = i == -1;
                    ep.useTime = useTime;
                    RocketBlock.Effect(ep);
                    ++totalCount;
                }
            });
        });
    }

    public static void CombinedRocketRaygun(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombinedRaygunSpecial(page, b1, b2, "rocket");
    }

    /// <summary>
    /// Bomb and bomb: one radius-3 blast of kind "bombbomb" at b1's cell, with stardust if either
    /// cell can yield it. Both blocks are removed as soon as the blast starts.
    /// </summary>
    public static void CombinedBombBomb(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombineAni(page, b1, b2, () =>
        {
            var p = b1.Position;
            // p is captured so that the unlock uses the same cell even though the block is removed
            // before the blast finishes.
            BombBlock.LockPath(page, p, 3);
            BombBlock.Effect(page, b1.Position, 3, page.StardustManager.CanGet(page, b1.Position) || page.StardustManager.CanGet(page, b2.Position), 
                () =>
                {
                    // Raised with 1 here, unlike the single-bomb blasts, which pass 0.
                    EventManager.TriggerEvent(EventName.Game_UsedBomb, 1);
                    BombBlock.UnlockPath(page, p, 3);
                }, "bombbomb");
            b1.RemoveSelf(page, true);
            b2.RemoveSelf(page, true);
        });
    }

    public static void CombinedBombRaygun(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        CombinedRaygunSpecial(page, b1, b2, "bomb");
    }

    /// <summary>
    /// Raygun and raygun: after a 1.2 s dimmed effect, BombBlock.EffectAll runs from b1's cell.
    /// Gestures stay off from the call until that effect completes.
    /// </summary>
    public static void CombinedRaygunRaygun(Page page, SpecialBlock b1, SpecialBlock b2)
    {
        // Turned off before the slide and back on only in EffectAll's completion callback.
        page.AllowGesture = false;

        CombineAni(page, b1, b2, () =>
        {
            var p1 = b1.Position;
            var p2 = b2.Position;

            // The path lock with -1 is released with the same argument in the completion callback.
            BombBlock.LockPath(page, p1, -1);
            
            var worldPos = b1.transform.localPosition;

            EffectPool.Instance.GetItemAsync<Transform>("combine_raygun_raygun", (e) =>
            {
                AudioSource source = null;
                SoundManager.Instance.PlayEffect("item_combi_raygun", -1, (s) =>
                {
                    source = s;
                });

                b1.GetComponentInChildren<SpriteRenderer>().enabled = false;
                b2.GetComponentInChildren<SpriteRenderer>().enabled = false;
                
                // The dimming is undone in the 1.2 s callback below.
                GameManager.ShowDimmed(0.111f, 0.7f, 0.5f);
                
                // After 1.2 s the effect is returned, the dimming lifted, the sprites re-enabled
                // and the blocks removed, and the board-wide effect starts.
                DOVirtual.DelayedCall(1.2f, () =>
                {
                    EffectPool.Instance.ReleaseItem(e);
                    GameManager.HideDimmed(MinVelocity);
                    b1.GetComponentInChildren<SpriteRenderer>().enabled = true;
                    b2.GetComponentInChildren<SpriteRenderer>().enabled = true;
                    b1.RemoveSelf(page, true);
                    b2.RemoveSelf(page, true);

                    // The sound is stopped only if the source is still playing the clip it was
                    // started with.
                    if (source != null && source.clip.name == "item_combi_raygun")
                    {
                        source.Stop();
                    }

                    // Stardust is applied if either original cell can yield it.
                    BombBlock.EffectAll(page, p1, 
                        page.StardustManager.CanGet(page, p1) || page.StardustManager.CanGet(page, p2), 
                        () =>
                        {
                            BombBlock.UnlockPath(page, p1, -1);
                            page.AllowGesture = true;
                        });
                }).SetTarget(page.transform);
            }, Util.Vec3(worldPos, 0.11f), page.BlockParent);

        });
    }

    /// <summary>
    /// Checks an attack source string by substring. Example: "starbomb" and "raygunraygun" give
    /// true, while "raygun", "star" and null give false.
    /// </summary>
    public static bool IsSpecialBlock(string with)
    {
        return with != null && (with.IndexOf("rocket") > -1 || with.IndexOf("raygunraygun") > -1 || with.IndexOf("bomb") > -1);
    }
    /// <summary>
    /// Exact match, so only the "raygunraygun" source string counts.
    /// </summary>
    public static bool IsRaygunRaygun(string with)
    {
        return with == "raygunraygun";
    }

    /// <summary>
    /// Matches the "bombbomb" kind passed to BombBlock.Effect by CombinedBombBomb.
    /// </summary>
    public static bool IsBombBomb(string with)
    {
        return with == "bombbomb";
    }

    /// <summary>
    /// Checks block type ids rather than attack sources; the rocket is listed as its two oriented
    /// ids.
    /// </summary>
    public static bool IsSpecial(string blockid)
    {
        return blockid == StarBlock.ID
               || blockid == BombBlock.ID
               || blockid == "rocket_h"
               || blockid == "rocket_v"
               || blockid == RayGunBlock.ID;
    }
}
