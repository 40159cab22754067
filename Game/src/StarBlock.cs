/*
 * A star special block. When used, it first hits its own cell and each on-board neighbour after a
 * short delay. It then plays a ready animation and flies on a curved path to a target from
 * StarGuide, attacks there and removes itself. Use drives the whole sequence: it locks neighbour
 * containers, calls Fire, and in the ready animation's callback unlocks them and calls Chase.
 * ShowReadyAni stores the pooled effect in _fireEffect, and ShowFireAni (reached through Chase)
 * plays on that same effect and returns it to the pool, so ready must come before fire.
 */
#region Namespaces
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
#endregion

public class StarBlock : SpecialBlock, IRaygunAttackable
{
    #region Members

    public const string ID = "star";
    public const string BombID = "starbomb";
    public const string RocketID = "starrocket";

    /// <summary>
    /// Points awarded when the star is used; Score reads them through Get on each access.
    /// </summary>
    private static CryptInt _score = new CryptInt(50);

    #endregion

    #region Properties

    public override int Score { get { return _score.Get(); } }

    #endregion

    #region Constructors

    #endregion

    #region Unity events

    protected override void Started()
    {
        base.Started();
    }

    #endregion

    #region Private

    /// <summary>
    /// Set once the ready effect starts; cleared by ShowFireAni after it returns the effect to the
    /// pool.
    /// </summary>
    private AnimationEventListener _fireEffect;

    #endregion

    #region Public

    #region Event Handlers

    #region Block Events

    public override void OnReuse()
    {
        base.OnReuse();

        // Chase scales the block to 2 and then 0.7, so a reused instance is reset to normal size
        // here.
        transform.localScale = Vector3.one;
    }

    /// <summary>
    /// The attacks run 0.1 seconds after the sound. The delayed call is tied to page.transform, so
    /// killing tweens on that target drops it. The star's own cell is hit with direction 15.
    /// </summary>
    public static void Fire(Page page, Position from)
    {
        SoundManager.Instance.PlayEffect("item_ready_star");

        DOVirtual.DelayedCall(0.1f, () =>
        {
            page.AttackContainer(from, Time.frameCount, 15, StarBlock.ID);
            // Position.Near and AttackDirection.Near are indexed together, so each neighbour's
            // direction matches its offset; the two arrays must stay in the same order.
            for (int i = 0; i < Position.Near.Length; i++)
            {
                var pos = from + Position.Near[i];
                if (!Page.IsInBoard(pos))
                    continue;
                page.StardustManager.Spread(page, from, pos);
                page.AttackContainer(pos, Time.frameCount, AttackDirection.Near[i], StarBlock.ID);
                Block block = page.GetBlock(pos);
                if (block != null && block.CanAttack())
                {
                    block.OnAttacked(page, Time.frameCount, AttackDirection.Near[i], StarBlock.ID);
                    // An attacked neighbour block also triggers side attacks around its own
                    // position; stardust is spread before and after, the second call passing true.
                    page.SpecialAllSideAttack(block.Position, Time.frameCount);
                }
                page.StardustManager.Spread(page, from, pos, true);
            }
        }).SetTarget(page.transform);
    }

    /// <summary>
    /// The effect is parented to this block at the image's position and shows the block's current
    /// sprite. Its setup waits for OnStarted, while the position change at the end runs at once.
    /// </summary>
    public void ShowReadyAni(UnityAction callback)
    {
        var fireEffect = EffectPool.Instance.GetItem<AnimationEventListener>("fire_star", _img.transform.localPosition, transform);
        fireEffect.OnStarted(() =>
        {
            fireEffect.transform.localScale = Vector3.one;
            _fireEffect = fireEffect;
            OffNormalAni();

            var spriteRenderer = TransformUtil.FindComponent<SpriteRenderer>(_fireEffect.transform, "item_star");
            spriteRenderer.sprite = _img.sprite;

            fireEffect.AniHelper.Play("ready_star");
            fireEffect.SetListener(new UnityAction<AnimationEvent>((AnimationEvent ev) =>
            {
                // The first event with an empty string parameter ends the ready animation; the
                // listener is cleared first, so the callback runs only once.
                if (string.IsNullOrEmpty(ev.stringParameter))
                {
                    fireEffect.ClearListener();
                    callback();
                }
            }));
        });

        transform.localPosition = transform.localPosition.Vec3(0.1f);
    }

    /// <summary>
    /// Needs _fireEffect from ShowReadyAni. fired runs once: either on the first "fired" event or,
    /// if none came, just before finishing. Any other event unhooks the effect, pools it, clears
    /// _fireEffect and calls finish, which must not be null.
    /// </summary>
    private void ShowFireAni(UnityAction fired, UnityAction finish)
    {
        _fireEffect.AniHelper.Play("fire_star");

        bool firedEvent = false;
        _fireEffect.SetListener(new UnityAction<AnimationEvent>((AnimationEvent ev) =>
        {
            if (ev.stringParameter == "fired")
            {
                if (!firedEvent)
                {
                    firedEvent = true;
                    fired();
                }
            }
            else
            {
                if (!firedEvent)
                    fired();
                _fireEffect.ClearListener();
                EffectPool.Instance.ReleaseItem(_fireEffect);
                _fireEffect = null;
                finish();
            }
        }));
    }

    public virtual void Chase(Page page, Position toPosition, UnityAction<Position,Block> fired, UnityAction finish, bool noLinkPos = false)
    {
        // A column of -1 means no target; the else branch fires in place and reports (-1,-1) with
        // no block.
        if (toPosition.col != -1)
        {
            var container = page.GetContainer(toPosition);
            if (container != null)
            {
                // The target container stays locked during the flight and is unlocked in the fired
                // callback, just before the hit.
                container.LockEmpty();
                container.LockStarAttack();
            }

            var toBlock = page.GetBlock(toPosition);
            if (toBlock != null && !toBlock.CanAttack())
                toBlock = null;

            var from = transform.localPosition.Vec3(0.1f);
            var to = Page.GetLocalPosition(toPosition, 0.1f);

            int toState = 0;
            int toCreatedTime = 0;
            if (toBlock != null)
            {
                toState = toBlock.State;
                toCreatedTime = toBlock.CreatedTime;
                // By default the path ends at the centre of a multi-cell block; a block two
                // columns wide shifts the end right by half a block width. With noLinkPos, a
                // random cell inside the block becomes the target instead.
                if (!noLinkPos)
                {
                    to.x += (toBlock.BlockSize.col - 1) * Block.Size.x * 0.5f;
                    to.y += (toBlock.BlockSize.row - 1) * Block.Size.y * 0.5f;
                }
                else
                {
                    toPosition += new Position(Util.Random(0, toBlock.BlockSize.col - 1), Util.Random(0, toBlock.BlockSize.row - 1));
                    to = Page.GetLocalPosition(toPosition, 0f);
                }
            }

            var movePath = new[]
            {
                from,
                new Vector3(),
                to,
            };

            movePath[0] = from;
            // For targets within two block widths horizontally, the control point is pushed
            // sideways by a random amount up to 0.4, in a random direction. It is flipped if it
            // would pass ±2.85, so close targets still arc. Otherwise it sits halfway.
            if (Mathf.Abs(from.x - to.x) <= Block.Size.x * 2.0f)
            {
                int dir = (Util.Random(0, 1) == 0 ? -1 : 1);
                float posX = Util.Random(MinVelocity, 0.4f) * dir;
                if (from.x + posX < -2.85f || from.x + posX > 2.85f)
                {
                    posX *= -1;
                    movePath[1].x = from.x + posX;
                }
                else
                {
                    movePath[1].x = from.x + posX;
                }
            }
            else
                movePath[1].x = Vector2.Lerp(from, to, 0.5f).x;

            // Vertically, the control point sits halfway for near targets and at the MinVelocity
            // fraction of the way for far ones.
            if (Mathf.Abs(from.y - to.y) <= Block.Size.x * 2.0f)
                movePath[1].y = Vector2.Lerp(from, to, 0.5f).y;
            else
                movePath[1].y = Vector2.Lerp(from, to, MinVelocity).y;

            movePath[2] = to;
            for (int i = 0; i < movePath.Length; i++)
                movePath[i].z = from.z;

            // Distance is scaled by 8.5 and capped at 1. A 4.25 flight gives 0.5, so the duration
            // is 0.8 + 0.5 × 0.5 × 1.0 = 1.05, or 0.9 on time attack levels.
            var distance = Mathf.Min(Mathf.Abs(Vector2.Distance(from, to)) / 8.5f, 1.0f);
            var delay = Session.IsTimeAttackLevel() ? 0.4f : 1.0f;
            float duration = 0.8f + distance * 0.5f * delay;

            // Spins one turn every 0.5 seconds, looping until the path completes and kills the
            // tween.
            var rotateTween = transform.DOLocalRotate(Vector3.forward * 360, 0.5f, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);
            transform.DOLocalPath(movePath, duration, PathType.CatmullRom, PathMode.TopDown2D).SetEase(Ease.InCubic).OnComplete(() =>
            {
                rotateTween.Kill(false);
                transform.localRotation = Quaternion.Euler(0, 0, 0);
                ShowFireAni(() =>
                {
                    if (container != null)
                    {
                        container.UnlockStarAttack();
                        container.UnlockEmpty();
                    }
                    // The block is read again at hit time, because the board may have changed
                    // during the flight.
                    toBlock = page.GetBlock(toPosition);

                    SoundManager.Instance.PlayEffect("item_fire_star");
                    fired(toPosition, toBlock);
                }, () => 
                {
                    if (finish != null)
                        finish();
                });
            });

            // Grows to twice size in 0.3 seconds, then shrinks to 0.7 over the duration less
            // MinVelocity.
            var sequence = DOTween.Sequence();
            sequence.Append(transform.DOScale(new Vector3(2, 2, 1), 0.3f));
            sequence.Append(transform.DOScale(new Vector3(0.7f, 0.7f, 1), duration - MinVelocity));
            sequence.SetTarget(transform);
            sequence.Play();
        }
        else
        {
            ShowFireAni(() =>
            {
                fired(new Position(-1, -1), null);
            }, () =>
            {
                if (finish != null)
                    finish();
            });
        }
    }

    public override void Use(Page page, string with)
    {
        // A second call on a used star does nothing.
        if (Used)
            return;

        base.Use(page, with);

        OnState(ToSelect);
        transform.localPosition = transform.localPosition.Vec3(0.101f);

        // The cell is captured so later callbacks still refer to it after the block is cleared
        // from the board.
        var position = Position;
        // Neighbour containers stay locked for empty until the ready animation ends; the loop in
        // the callback unlocks the same positions.
        for (int i = 0; i < Position.Near.Length; i++)
        {
            var pos = position + Position.Near[i];
            if (!Page.IsInBoard(pos))
                continue;

            var container = page.GetContainer(pos);
            if (container != null)
                container.LockEmpty();
        }

        Fire(page, Position);

        ShowReadyAni(() =>
        {
            FireScoreEvent(page, Position, Score);

            DOVirtual.DelayedCall(0.5f, () =>
            {
                // The cell is cleared only if this block still occupies it, so a block placed
                // there meanwhile is kept.
                if (page.GetBlock(position) == this)
                    page.SetBlock(position, null);
            }).SetTarget(page.transform);

            for (int i = 0; i < Position.Near.Length; i++)
            {
                var pos = position + Position.Near[i];
                if (!Page.IsInBoard(pos))
                    continue;

                var container = page.GetContainer(pos);
                if (container != null)
                    container.UnlockEmpty();
            }

            Chase(page, StarGuide.Get(page, position), (Position toPosition, Block toBlock) =>
            {
                // Off-board targets, including the (-1,-1) Chase reports for a -1 column, end
                // without an attack.
                if (!Page.IsInBoard(toPosition))
                    return;

                page.AttackContainer(toPosition, Time.frameCount, 0, TypeID);

                page.StardustManager.Spread(page, position, toPosition);
                if (toBlock != null && toBlock.CanAttack())
                    toBlock.OnAttacked(page, Time.frameCount, 0, TypeID);
                page.StardustManager.Spread(page, position, toPosition, true);

            }, () =>
            {
                // Runs after the fire effect is pooled, so the block is removed last.
                RemoveSelf(page, false, false, false, true);
            });
        });
    }
    #endregion

    #region IRaygunAttackable

    public void OnRaygunAttacked()
    {
        // The shake plays while a raygun holds the block; OnRaygunAttackReleased stops it.
        PlayRaycastAni("shake_star");
    }

    public void OnRaygunAttackReleased()
    {
        StopRaycastAni();
    }
    #endregion

    #endregion
    #endregion

}
