/*
 * A helicopter piece that, at the end of each turn, picks a random neighboring movable normal
 * block. It drops a weighted-random item on its own cell, then flies over and takes that
 * neighbor's place. Item ids and weights come from level properties in ApplyPropertiesBeforeStart,
 * and OnReuse clears them. OnEndedTurn locks both cells and sets state 12 on both blocks.
 * Animation events from _ani, named itemdrop, move, sit and sit_end, then drive the drop, the
 * slide, the take-over and the unlock steps. When its life reaches zero, OnLifeZero flies it off
 * screen and returns it to BlockPool.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

/* 헬기. */
public class Heli : CrushableObstacle {
    public const string ID = "heli";
    private Ani2dContainer _ani;
    /// <summary>
    /// Static and shared by all helicopters; Score reads it, so every instance is worth 400.
    /// </summary>
    private static CryptInt _score = new CryptInt(400);
    private float _totalRate;
    /// <summary>
    /// Parallel lists: _itemRates[i] is the weight of item id _items[i], and _totalRate is their
    /// sum, used as the upper bound of the roll in OnEndedTurn.
    /// </summary>
    private List<string> _items = new List<string>();
    private List<float> _itemRates = new List<float>();

    public override int Score {
        get { return _score.Get(); }
    }

    public override bool IsObstacle() {
        return false;
    }

    protected override void Started() {
        base.Started();
        _ani = GetComponent<Ani2dContainer>();
    }

    /// <summary>
    /// State is set to 0 before the attack clip plays; the clip's fly event then removes it from
    /// the board and starts the exit flight.
    /// </summary>
    protected override void OnLifeZero(Page page, string with = null) {
        var myPos = Position;

        State = 0;
        SoundManager.Instance.PlayEffect("ufo_remove");
        _ani.Play("heli_attack");
        // The listener clears itself on the first event it receives, so only that event is
        // handled, and IsDead stops it from acting on a block that is already gone.
        _ani.AnimationListener.SetListener(delegate(AnimationEvent e) {
            _ani.AnimationListener.ClearListener();
            if (IsDead) {
                return;
            }
            if (e.stringParameter == "fly") {
                SoundManager.Instance.PlayEffect("heli_run");
                RemoveSelf(page, true, true, false, false);

                Vector3 fromPos = Util.Vec3(transform.localPosition, 0.1f);
                Vector3 toPos = fromPos;
                toPos.y += Block.Size.y;
                float xTo = 0;
                // After the game has ended, the side depends on the page column: col above 0 flies
                // left (negative x), col below 0 flies right, and col 0 picks at random. During
                // play the side is always picked at random.
                if (page.EndedGame) {
                    if (page.PageConfig.position.col > 0) {
                        // The horizontal distance is twice orthographicSize, which is the camera's
                        // full visible height in world units.
                        xTo = -Camera.main.orthographicSize * 2;
                    } else if (page.PageConfig.position.col < 0) {
                        xTo = Camera.main.orthographicSize * 2;
                    } else if (Util.Random(0, 1) == 0) {
                        xTo = -Camera.main.orthographicSize * 2;
                    } else {
                        xTo = Camera.main.orthographicSize * 2;
                    }
                } else {
                    if (Util.Random(0, 1) == 0) {
                        xTo = -Camera.main.orthographicSize * 2;
                    } else {
                        xTo = Camera.main.orthographicSize * 2;
                    }
                }
                toPos.x += xTo;

                Vector3[] path = new Vector3[2];

                var dist = Vector3.Distance(fromPos, toPos);
                float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(fromPos, toPos));
                int dir = xTo < 0 ? -1 : 1;

                // path[0] is a bend point: a vector of length dist * MinVelocity along the from-to
                // angle, turned a further 25 degrees toward the flight side, so the Catmull-Rom
                // curve bends before heading off.
                path[0] = fromPos + TransformUtil.RotatePointAroundPivot(new Vector3(dist * MinVelocity, 0), Vector3.zero, angle + 25 * dir);
                path[1] = toPos;

                transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
                transform.DOLocalPath(path, 1.8f, PathType.CatmullRom, PathMode.TopDown2D, 10).SetEase(Ease.InCubic);
                // The flight lasts 1.8 s; shrinking starts at 1.6 s and runs for MinVelocity
                // seconds, and only its completion kills the tweens and hands the block back to
                // BlockPool.
                transform.DOScale(new Vector3(0.0f, 0.0f, 1.0f), MinVelocity).SetDelay(1.6f).SetEase(Ease.InCubic).OnComplete(delegate {
                    transform.DOKill();
                    BlockPool.Instance.ReleaseItem(this);
                });
            }
        });
    }

    public override void OnReuse() {
        base.OnReuse();
        // _itemRates is cleared here, like _items and _totalRate.
        _itemRates.Clear();
        _items.Clear();
        _totalRate = 0;

        // Clearing the listener and playing the default clip wait for start, since _ani is only
        // fetched in Started.
        OnStarted(delegate {
            _ani.AnimationListener.ClearListener();
            _ani.Play("heli_default");
        });
    }

    public override void SetGlobalMasking(bool v) {
        // _ani is null until Started; masking on the animator is deferred until it has started,
        // while the base call runs at once.
        if (_ani != null) {
            _ani.OnStarted(delegate {
                _ani.SetMasking(v);
            });
        }
        base.SetGlobalMasking(v);
    }

    /// <summary>
    /// Returns true only when a move starts; it returns false on a base refusal, a covering Over
    /// block, any state other than STATE_ALIVE, or its own cell locked empty.
    /// </summary>
    public override bool OnEndedTurn(Page page) {
        if (!base.OnEndedTurn(page)) {
            return false;
        }
        if (Over != null) {
            return false;
        }
        if (State != STATE_ALIVE) {
            return false;
        }
        var myContainer = page.GetContainer(Position);
        if (myContainer.IsLockedEmpty()) {
            return false;
        }

        // The neighbor offsets are copied into a new list before shuffling, so Position.Near
        // itself is not reordered.
        var near = new List<Position>(Position.Near);
        Util.Shuffle(near, 10);

        NormalBlock target = null;
        BlockContainer toContainer = null;
        Position toPos = new Position();

        bool trigger = false;
        // Takes the first shuffled neighbor that is on the board and holds an uncovered, movable
        // NormalBlock in an unlocked container reachable through walls; target and toContainer are
        // reset on every rejection, so they are non-null only on success.
        for (int i = 0; i < near.Count; ++i) {
            toPos = Position + near[i];
            if (!Page.IsInBoard(toPos)) {
                target = null;
                toContainer = null;
                continue;
            }
            target = page.GetBlock(toPos) as NormalBlock;
            toContainer = page.GetContainer(toPos);
            if (target == null || target.Over != null || !target.CanMove() || toContainer == null || toContainer.IsLockedEmpty()
                || !Wall.CanThrough(page, page, Position, toPos)) {
                target = null;
                toContainer = null;
                continue;
            }

            trigger = true;
            break;
        }

        if (!trigger) {
            return false;
        }

        string itemId = null;
        // Weighted pick: with star 1 and bomb 3, _totalRate is 4; a roll of 2.5 passes star
        // (running sum 1) and stops at bomb (sum 4). With no positive rates the loop never runs
        // and itemId stays null, so nothing is dropped.
        float rand = Util.Random(0, _totalRate);
        float curr = 0;
        for (int i = 0; i < _itemRates.Count; ++i) {
            curr += _itemRates[i];
            if (rand <= curr) {
                itemId = _items[i];
                break;
            }
        }

        // Both blocks get state 12 and both cells are locked empty; sit unlocks the target cell,
        // and sit_end unlocks the original one and clears state 12 on the helicopter.
        target.OnState(12);
        toContainer.LockEmpty();
        OnState(12);
        myContainer.LockEmpty();

        SoundManager.Instance.PlayEffect("heli_move");

        transform.localPosition = Util.Vec3(transform.localPosition, 0.11f);
        // The target cell's position is read now, before the target is removed during sit.
        var targetPosition = Page.GetLocalPosition(target.Position, 0.11f);
        Block item = null;

        _ani.Play("heli_itemdrop");
        // Unlike the one in OnLifeZero, this listener stays set across events until sit_end clears
        // it.
        _ani.AnimationListener.SetListener(delegate(AnimationEvent e) {
            if (e.stringParameter == "itemdrop" && itemId != null) {
                SoundManager.Instance.PlayEffect("heli_drop");
                // The item is created in the helicopter's current cell, raised by 0.34 of a block
                // height and scaled to zero, so it can drop into place once started.
                item = BlockPool.Instance.GetItem<Block>(itemId, transform.parent);
                page.InitBlock(item, Position);
                item.transform.localScale = new Vector3(0.0f, 0.0f, 1.0f);

                Vector3 itemFrom = item.transform.localPosition;
                Vector3 itemTo = Util.Vec3(itemFrom, 0.101f);
                itemTo.y += Block.Size.y * 0.34f;
                item.transform.localPosition = itemTo;

                item.OnStarted(delegate {
                    item.transform.localPosition = itemTo;
                    item.transform.localScale = new Vector3(MinVelocity, MinVelocity, 1.0f);
                    item.transform.DOLocalMoveY(itemFrom.y, 0.3f).SetEase(Ease.OutBounce);
                    // Only after the grow finishes does the item get its fixed depth, announce
                    // Game_AddedBlock and become STATE_ALIVE; special items are also stamped with
                    // the current move count.
                    item.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack).SetDelay(0.1f).OnComplete(delegate {
                        item.transform.localPosition = Util.Vec3(item.transform.localPosition, item.FixedZ);
                        EventManager.TriggerEvent(EventName.Game_AddedBlock, item);
                        item.OnState(STATE_ALIVE);

                        var myItem = item as SpecialBlock;
                        if (myItem != null) {
                            myItem.MadeByUser(page.GameManager.Moves);
                        }
                    });
                });
            } else if (e.stringParameter == "move") {
                if (item != null) {
                    item.transform.localPosition = Util.Vec3(item.transform.localPosition, item.FixedZ);
                }
                transform.DOLocalMove(targetPosition, 0.4f).SetEase(Ease.InOutCirc);
            } else if (e.stringParameter == "sit") {
                DOVirtual.DelayedCall(0.15f, delegate {
                    SoundManager.Instance.PlayEffect("heli_sit");
                }, false).SetTarget(transform);
                transform.localPosition = Util.Vec3(transform.localPosition, FixedZ);
                target.NoSoundOneTime = true;
                // The target plays its removal clip silently; its callback frees the target, puts
                // the helicopter in that cell with SetBlock and unlocks that container.
                target.PlayRemoveAni(delegate {
                    target.RemoveSelf(page, false, false, false, true);
                    page.SetBlock(target.Position, this);
                    transform.localPosition = Util.Vec3(transform.localPosition, FixedZ);
                    toContainer.UnlockEmpty();
                });
            } else if (e.stringParameter == "sit_end") {
                _ani.AnimationListener.ClearListener();
                myContainer.UnlockEmpty();
                OffState(12);
                _ani.Play("heli_default");
            }
        });
        return true;
    }

    public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties) {
        base.ApplyPropertiesBeforeStart(properties);

        // Only positive rates are added, in the fixed order star, rocket_h, rocket_v, bomb,
        // raygun, which is also the order the weighted roll walks.
        float star = JsonUtil.GetFloat(properties, "star");
        float rocketH = JsonUtil.GetFloat(properties, "rocket_h");
        float rocketV = JsonUtil.GetFloat(properties, "rocket_v");
        float bomb = JsonUtil.GetFloat(properties, "bomb");
        float raygun = JsonUtil.GetFloat(properties, "raygun");

        if (star > 0) {
            _items.Add("star");
            _itemRates.Add(star);
            _totalRate += star;
        }
        if (rocketH > 0) {
            _items.Add("rocket_h");
            _itemRates.Add(rocketH);
            _totalRate += rocketH;
        }
        if (rocketV > 0) {
            _items.Add("rocket_v");
            _itemRates.Add(rocketV);
            _totalRate += rocketV;
        }
        if (bomb > 0) {
            _items.Add("bomb");
            _itemRates.Add(bomb);
            _totalRate += bomb;
        }
        if (raygun > 0) {
            _items.Add("raygun");
            _itemRates.Add(raygun);
            _totalRate += raygun;
        }

        // Life is forced to 1 whatever the base call set.
        Life = 1;
    }
}
