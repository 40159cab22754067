/*
 * Base class for pooled board pieces that stack vertically through Over/Under links and carry a
 * bit-flag State plus a separate AniState. Queries such as CanAttack, IsDropFixed, HasOver and
 * TopBlock walk up the Over chain, so the block at the top of a stack decides for it. Animation
 * completions go through named one-shot callbacks: AddCallback sets AniState bits, and Callback
 * clears them and runs the stored action. RemoveSelf unlinks the stack, clears container and page
 * data and returns the block to BlockPool. OnReuse resets per-use state when the pool hands the
 * block out again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

public abstract class Block : ObjectPoolItem
{
    /// <summary>
    /// Size of one board cell, used by CenterPosition and by the score popup offset in
    /// FireScoreEvent.
    /// </summary>
    public static Vector2 Size = new Vector2(0.72f, 0.72f);
    
    /// <summary>
    /// Each flag is a distinct power of two, so flags can be ORed into State and tested together
    /// with IsOnState.
    /// </summary>
    public const int STATE_ALIVE = 1;
    public const int STATE_DROPING = 2;
    public const int STATE_LOCK_DROP = 4;
    public const int STATE_LOCK_ATTACK = 8;
    public const int STATE_LOCK = 16;
    public const int STATE_LOCK_RAYGUN_ATTACK = 32;
    public const int STATE_WAITING_BOUNCE = 64;
    public const int STATE_BOUNCING = 128;
    public const int STATE_LOCK_SWAP = 256;
    public const int STATE_ITEM_MAKER = 512;
    public const int STATE_IGNORE_DROP = 1024;

    // Other names the code uses for these flags; the ones with no STATE_ bit above get bits of
    // their own. ATTACKED is the 12 (STATE_LOCK_DROP | STATE_LOCK_ATTACK) that OnAfterAttacked
    // overrides clear.
    public const int IDLE = STATE_ALIVE, OPEN_STATE_NONE = STATE_ALIVE, OPEN_STATE_MOVE = STATE_LOCK;
    public const int STATE_TRANSFORM = STATE_DROPING, STATE_FIRE = STATE_LOCK_RAYGUN_ATTACK;
    public const int STATE_REMOVE = 1 << 11, ToSelect = 1 << 12, BREAKING = States.ATTACKED;

    public static class States
    {
        public const int None = 0, Block = STATE_ALIVE, Normal = STATE_ALIVE, Empty = STATE_ALIVE;
        public const int Dropping = STATE_DROPING, Dropped = STATE_WAITING_BOUNCE, Shaking = STATE_BOUNCING, NoDrop = STATE_LOCK_DROP;
        // A ray gun's target, until its shot lands.
        public const int RAYGUN_TARGET = STATE_FIRE, RAYGUNTARGET_INTERNAL = STATE_FIRE, Breakable = STATE_FIRE, Attacked = STATE_FIRE;
        public const int Attacking = STATE_LOCK_ATTACK, INACTIVATE = STATE_LOCK_ATTACK;
        /// <summary>
        /// Raygun through Ending use bits 14 to 24, so they never overlap the STATE_ flags (bits 0
        /// to 10) or STATE_REMOVE and ToSelect (bits 11 and 12).
        /// </summary>
        public const int ATTACKED = STATE_LOCK_DROP | STATE_LOCK_ATTACK, Raygun = 1 << 14, INJECTABLE = 1 << 15, USED_INTERNAL = 1 << 16, InPortal = 1 << 17;
        public const int AnimatingCount = 1 << 18, Teleport = 1 << 19, Progress = 1 << 20, ObstacleProgress = 1 << 21;
        public const int MergeSpecial = 1 << 22, WillReplace = 1 << 23, Ending = 1 << 24;
    }

    /// <summary>
    /// AniState bit set by PlayRemoveAni while the remove callback is pending; a later
    /// Callback(CBID_REMOVE, ANISTATE_REMOVE) clears it.
    /// </summary>
    public const int ANISTATE_REMOVE = 1;

    public int CreatedTime;
    /// <summary>
    /// Local z depth for this block; stacked blocks each keep their own FixedZ when
    /// SetRelativePosition moves them.
    /// </summary>
    public float FixedZ = 2.5f;

    public Position Position;
    public int DropDirection;
    public List<LinkBlock> Links;
    public BlockContainer Container;
    /// <summary>
    /// _over and _under form a doubly linked vertical stack, so both sides of a link must change
    /// together, as RemoveSelf does.
    /// </summary>
    protected Block _over;
    protected Block _under;
    public bool Fixed;
    public Vector3 DropPoint;
    public Vector3 StartPoint;
    public Vector2 MoveDirection;
    public const float MinVelocity = 0.2f;
    public float Velocity;
    /// <summary>
    /// State is virtual so subclasses can intercept it; OnState and OffState go through the
    /// property rather than this field.
    /// </summary>
    public int _state;
    public int AniState;
    public Block From;
    protected Transform _initEffect;

    
    
    public Tween DropBounceTween;

    protected Position _blockSize = new Position(1, 1);

    public virtual int Score => (int)_score.Get();

    /// <summary>
    /// Static, so the base score of 10 is shared by every block unless a subclass overrides Score.
    /// </summary>
    private static CryptLong _score = new CryptLong(10);
    
    /// <summary>
    /// Walks every block below this one and toggles it; this block itself is left as it is.
    /// </summary>
    public void SetActiveUnder(bool active)
    {
        for (var prev = Under; prev != null; prev = prev.Under)
        {
            prev.gameObject.SetActive(active);
        }
    }

    
    /// <summary>
    /// Matchability is judged on the topmost stacked block, not on this one.
    /// </summary>
    public bool IsMatchableBlock => TopBlock is IMatchableBlock && ((IMatchableBlock)TopBlock).CanMatch();

    /// <summary>
    /// Recurses upward; for A with Over B and B with Over C, A.TopBlock returns C.
    /// </summary>
    public Block TopBlock => Over == null ? this : Over.TopBlock;

    public virtual Block Over { get => _over; set => _over = value; }

    public virtual Block Under { get => _under; set => _under = value; }

    /// <summary>
    /// True if this block or any block above it has Fixed set.
    /// </summary>
    public virtual bool IsFixed()
    {
        if (Over != null && Over.IsFixed()) return true;
        return Fixed;
    }

    /// <summary>
    /// Only the topmost block's IsFixed decides, so with the base IsFixed, Fixed on a lower block
    /// is ignored once something is stacked on it.
    /// </summary>
    public virtual bool IsDropFixed()
    {
        if (Over != null) return Over.IsDropFixed();
        return IsFixed();
    }

    public virtual int State
    {
        get => _state;
        set => _state = value;
    }

    public virtual Position BlockSize
    {
        get => _blockSize;
    }

    /// <summary>
    /// Clears the bouncing flag even when no tween exists; Kill(false) stops the tween without
    /// forcing it to its end.
    /// </summary>
    public void ClearDropBounceTween()
    {
        OffState(STATE_BOUNCING);
        if (DropBounceTween != null)
        {
            DropBounceTween.Kill(false);
            DropBounceTween = null;
        }
    }

    public const string CBID_INIT = "init";
    public const string CBID_REMOVE = "remove";

    protected Dictionary<string, UnityAction> _callbacks = new Dictionary<string, UnityAction>();
    /// <summary>
    /// Only one callback can be pending per ID. The aniState bits are set even when callback is
    /// null, and a duplicate ID is logged and then makes Dictionary.Add throw an ArgumentException.
    /// </summary>
    protected void AddCallback(string callbackID, UnityAction callback, int aniState = 0)
    {
        OnAniState(aniState);

        if (callback == null)
        {
            return;
        }
        if (_callbacks.ContainsKey(callbackID))
        {
            Util.Log("Position", Position.col, Position.row, transform.localPosition.y);
        }
        _callbacks.Add(callbackID, callback);
    }

    /// <summary>
    /// The entry is removed before it is invoked, so the callback may register a new one under the
    /// same ID. A missing ID only clears the AniState bits.
    /// </summary>
    protected void Callback(string callbackID, int aniState = 0)
    {
        OffAniState(aniState);

        if (_callbacks.ContainsKey(callbackID))
        {
            var callback = _callbacks[callbackID];
            _callbacks.Remove(callbackID);
            callback.Invoke();
        }
    }

    /// <summary>
    /// Vec3 gets 0.1f for the punch and FixedZ once it completes. The init callback fires at 0.2s,
    /// halfway through the 0.4s punch, and the spawn effect is released at 0.4s. All of these
    /// tweens target the transform, so the DOKill in OnReuse cancels them.
    /// </summary>
    public virtual void PlayInitAni(UnityAction callback = null)
    {
        AddCallback(CBID_INIT, callback, 0);

        transform.localPosition = transform.localPosition.Vec3(0.1f);
        _initEffect = EffectPool.Instance.GetItem<Transform>("effect_item_create", Vector3.zero.Vec3(-FixedZ + -0.01f), transform);

        SoundManager.Instance.PlayEffect("item_create_pop");
        SoundManager.Instance.PlayEffect("item_create");
            
        DOVirtual.DelayedCall(0.4f, () =>
        {
            EffectPool.Instance.ReleaseItem(_initEffect);
            _initEffect = null;
        }).SetTarget(transform);

        transform.DOPunchScale(new Vector3(0.72f, 0.72f, 0f), 0.4f, 3, 1f).OnComplete(() =>
        {
            transform.localPosition = transform.localPosition.Vec3(FixedZ);
        });

        DOVirtual.DelayedCall(0.2f, () =>
        {
            Callback(CBID_INIT);
        }).SetTarget(transform);
    }


    /// <summary>
    /// The base version only clears STATE_ALIVE and stores the callback under ANISTATE_REMOVE; it
    /// never invokes it, so running the callback is left to a Callback(CBID_REMOVE,
    /// ANISTATE_REMOVE) call.
    /// </summary>
    public virtual void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        // A block that is already not alive or is swap-locked is only logged, and removal goes
        // ahead anyway.
        if (!IsOnState(STATE_ALIVE) || IsOnState(STATE_LOCK_SWAP))
        {
            Util.Log("Something went wrong?", this, State);
        }
        OffState(STATE_ALIVE);
        AddCallback(CBID_REMOVE, callback, ANISTATE_REMOVE);
    }

    protected override void Started()
    {
        base.Started();
        SetMasking(true);
    }

    /// <summary>
    /// Includes inactive children. Sprites switch to the shared Sprite3dMaterial unless a
    /// MaskElement opts out. The particle renderers are cached here for SetGlobalMasking, which
    /// does nothing until this has run.
    /// </summary>
    protected virtual void SetMasking(bool masking)
    {
        var srs = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < srs.Length; ++i)
        {
            var mel = srs[i].GetComponent<MaskElement>();
            if (mel == null || !mel.ExceptEditMaterial)
            {
                if (srs[i].sharedMaterial != GameManager.Sprite3dMaterial)
                {
                    srs[i].sharedMaterial = GameManager.Sprite3dMaterial;
                }
            }
            srs[i].maskInteraction = masking ? SpriteMaskInteraction.VisibleInsideMask : SpriteMaskInteraction.None;
        }

        var prds = GetComponentsInChildren<ParticleSystemRenderer>(true);
        _particleRenderers = prds;
        for (int i = 0; i < prds.Length; ++i)
        {
            prds[i].maskInteraction = masking ? SpriteMaskInteraction.VisibleInsideMask : SpriteMaskInteraction.None;
        }
    }


    public virtual bool IsBoardBlock()
    {
        return true;
    }

    public virtual bool IsBlockedBack()
    {
        return false;
    }


    /// <summary>
    /// Drops references only and does not touch the neighbours' back links; RemoveSelf unlinks
    /// those before it releases the block.
    /// </summary>
    public override void OnReleased()
    {
        base.OnReleased();
        Over = null;
        Under = null;
        Links = null;
        Container = null;
        From = null;
        ClearDropBounceTween();
    }

    protected int _attackedTime = -1;
    protected int _attackedCount;
    protected int _attackedCountLimit = 1;
    protected string _attackedWith;
    protected ParticleSystemRenderer[] _particleRenderers;
    /// <summary>
    /// Resetting _attackedTime to -1 means the first OnAttacked after reuse does not match the
    /// previous use's attack time, unless the caller also passes -1.
    /// </summary>
    public override void OnReuse()
    {
        base.OnReuse();
        CreatedTime = Time.frameCount;
        _attackedTime = -1;
        _attackedCount = 0;
        Container = null;

        _recording = false;

        // Kills every tween targeted at the transform, including the delayed calls from
        // PlayInitAni and DelayedRemoveSelf.
        transform.DOKill();
        transform.localScale = Vector3.one;

        State = 0;
        AniState = 0;
        Velocity = 0f;

        From = null;

        ClearDropBounceTween();
        _callbacks.Clear();
        if (_initEffect != null)
        {
            EffectPool.Instance.ReleaseItem(_initEffect);
            _initEffect = null;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Links = null;
        Container = null;
        Over = null;
        Under = null;
        From = null;
        DropBounceTween = null;
        _initEffect = null;
    }


    /// <summary>
    /// Locks attacks for the length of the drop, and both points are forced to FixedZ. Each axis of
    /// MoveDirection takes the sign of the move: dropping from (0,2) to (0,0) gives (0,-1). An
    /// existing nonzero Velocity is kept; otherwise the drop starts at MinVelocity.
    /// </summary>
    public void SetDropInfo(Vector3 from, Vector3 to)
    {
        OnState(STATE_DROPING | STATE_LOCK_ATTACK);
        StartPoint = from;
        StartPoint.z = FixedZ;
        DropPoint = to;
        DropPoint.z = FixedZ;
        // Any difference above this tiny threshold counts as movement on that axis.
        if (Mathf.Abs(StartPoint.x - DropPoint.x) > 3e-45f)
        {
            if (StartPoint.x < DropPoint.x) MoveDirection.x = 1f;
            else if (StartPoint.x > DropPoint.x) MoveDirection.x = -1f;
        }
        else MoveDirection.x = 0f;
        if (Mathf.Abs(StartPoint.y - DropPoint.y) > 3e-45f)
        {
            if (StartPoint.y < DropPoint.y) MoveDirection.y = 1f;
            else if (StartPoint.y > DropPoint.y) MoveDirection.y = -1f;
        }
        else MoveDirection.y = 0f;
        if (Velocity == 0)
        {
            Velocity = MinVelocity;
        }
        OnBeginDrop();
    }

    /// <summary>
    /// Passing false keeps MoveDirection and only clears the drop and attack-lock flags.
    /// </summary>
    public void ResetDropInfo(bool withDirection = true)
    {
        if (withDirection)
        {
            MoveDirection.x = 0f;
            MoveDirection.y = 0f;
        }
        OffState(STATE_DROPING | STATE_LOCK_ATTACK);
    }

    /// <summary>
    /// True only if every bit in state is set, so IsOnState(0) is always true.
    /// </summary>
    public virtual bool IsOnState(int state)
    {
        return (State & state) == state;
    }

    public virtual void OnState(int state)
    {
        State |= state;
    }
    /// <summary>
    /// ORing first makes the subtraction clear exactly those bits even if some were unset. With
    /// State=1, OffState(12) gives 1|12=13, then 13-12=1.
    /// </summary>
    public virtual void OffState(int state)
    {
        State |= state;
        State -= state;
    }

    public bool IsOnAniState(int state)
    {
        return (AniState & state) == state;
    }

    public void OnAniState(int state)
    {
        AniState |= state;
    }


    /// <summary>
    /// XOR runs only when every bit is set, so a partly set mask is left unchanged instead of
    /// having its unset bits turned on.
    /// </summary>
    public void OffAniState(int state)
    {
        if (IsOnAniState(state))
        {
            AniState ^= state;
        }
    }

    /// <summary>
    /// A block not in use is ignored. The delayed call targets the transform, so reuse cancels it
    /// before it fires.
    /// </summary>
    public void DelayedRemoveSelf(float delay, Page page, bool resetPageData = true)
    {
        if (!Using)
        {
            return;
        }
        DOVirtual.DelayedCall(delay, () =>
        {
            RemoveSelf(page, resetPageData, false, false);
        }).SetTarget(transform);
    }

    /// <summary>
    /// Unlinks this block from its stack, fires Game_RemovedBlock unless noEvent is set, removes
    /// linked blocks, clears container and page data, zeroes State and by default releases the
    /// block to the pool.
    /// </summary>
    public virtual void RemoveSelf(Page page, bool resetPageData = true, bool noEvent = false, bool relative = false, bool release = true)
    {
        // A block that is not in use only detaches from its neighbours.
        if (!Using)
        {
            if (Under != null)
            {
                Under.Over = null;
                Under = null;
            }
            if (Over != null)
            {
                Over.Under = null;
                Over = null;
            }
            return;
        }

        // The neighbour's back link is cleared before the recursive call, so that neighbour does
        // not recurse back into this block. The whole stack is removed in both directions, with
        // resetPageData false for the others.
        if (relative)
        {
            if (Under != null)
            {
                Under.Over = null;
                Under.RemoveSelf(page, false, noEvent, relative, release);
            }
            if (Over != null)
            {
                Over.Under = null;
                Over.RemoveSelf(page, false, noEvent, relative, release);
            }
        }
        else
        {
            if (Under != null)
            {
                Under.Over = null;
                Under = null;
            }
            if (Over != null)
            {
                Over.Under = null;
                Over = null;
            }
        }

        if(!noEvent)
        {
            EventManager.TriggerEvent(EventName.Game_RemovedBlock, this);
        }

        // Linked blocks are removed with noEvent true, so only this block raises the removal
        // event.
        if (Links != null && Links.Count > 0)
        {

            var removedPositions = new Position[Links.Count + 1];
            removedPositions[removedPositions.Length - 1] = Position;

            for (int j = 0; j < Links.Count; ++j)
            {
                var l = Links[j];
                removedPositions[j] = l.Position;
                l.RemoveSelf(page, resetPageData, true, relative, release);
            }
            Links = null;
        }
        if (Container != null)
        {
            Container.LowerBlocks.Remove(this);
            Container = null;
        }
        // Also checks the container at this block's page position, in case the Container field was
        // never set.
        var c = page.GetContainer(Position);
        if (c != null)
        {
            c.LowerBlocks.Remove(this);
        }
        // The slot is cleared only while it still holds this block, so a newer block placed there
        // is not wiped.
        if (resetPageData && page.GetBlock(Position) == this)
        {
            page.SetBlock(Position, null);
            page.HintExists = false;
        }
        State = 0;
        if (release)
        {
            BlockPool.Instance.ReleaseItem(this);
        }
    }


    public virtual bool IsObstacle()
    {
        return false;
    }
    /// <summary>
    /// Delegates to the topmost block, so a lower block is attackable only if the one on top is.
    /// </summary>
    public virtual bool CanAttack(int attackTime = -1)
    {
        if (Over != null)
        {
            return Over.CanAttack(attackTime);
        }
        return IsOnState(STATE_ALIVE) && !IsOnState(STATE_LOCK_ATTACK) && !IsOnState(STATE_LOCK_SWAP);
    }

    public virtual bool CanRaygunAttack(int attackTime = -1)
    {
        if (Over != null)
        {
            return Over.CanRaygunAttack(attackTime);
        }
        return IsOnState(STATE_ALIVE) && !IsOnState(STATE_LOCK_RAYGUN_ATTACK) && !IsOnState(STATE_LOCK_SWAP);
    }
    /// <summary>
    /// Exact equality: any flag besides STATE_ALIVE, such as a bounce or lock, prevents moving.
    /// </summary>
    public virtual bool CanMove()
    {
        if (IsFixed())
        {
            return false;
        }
        return State == STATE_ALIVE;
    }
    public virtual bool CanDrop()
    {
        if (IsDropFixed())
        {
            return false;
        }

        // Allows plain ALIVE (1) or ALIVE|WAITING_BOUNCE (65); any other flag blocks dropping.
        return State == STATE_ALIVE || State == (STATE_ALIVE | STATE_WAITING_BOUNCE);
    }


    public virtual bool IsHiddenBlock()
    {
        if (Over != null && Over.IsHiddenBlock())
        {
            return true;
        }
        return false;
    }
    public void SetPositionWithRelative(Vector3 p)
    {
        transform.localPosition = p;
        SetRelativePosition(p);
    }
    /// <summary>
    /// Moves only the stacked blocks to the same x and y, each at its own FixedZ; this block's own
    /// position is not set here.
    /// </summary>
    public void SetRelativePosition(Vector3 p)
    {
        SetPositionOvers(p);
        SetPositionUnders(p);
    }
    private void SetPositionOvers(Vector3 p)
    {
        if (Over != null)
        {
            p.z = Over.FixedZ;
            Over.transform.localPosition = p;
            Over.SetPositionOvers(p);
        }
    }
    private void SetPositionUnders(Vector3 p)
    {
        if (Under != null)
        {
            p.z = Under.FixedZ;
            Under.transform.localPosition = p;
            Under.SetPositionUnders(p);
        }
    }

    /// <summary>
    /// Nests the Over chain recursively, stopping at the first block above that is not alive.
    /// </summary>
    public virtual Dictionary<string, object> JsonData()
    {
        var data = new Dictionary<string, object>();
        data.Add("col", Position.col);
        data.Add("row", Position.row);
        data.Add("fixedZ", FixedZ);
        data.Add("id", TypeID);
        if(Over != null && Over.IsOnState(STATE_ALIVE))
        {
            data.Add("over", Over.JsonData());
        }
        return data;
    }
    /// <summary>
    /// Reads only col, row and fixedZ; "id" and "over" written by JsonData are not consumed here.
    /// </summary>
    public virtual void FromJsonData(IDictionary data)
    {
        Position.col = JsonUtil.GetInt(data, "col");
        Position.row = JsonUtil.GetInt(data, "row");
        FixedZ = JsonUtil.GetFloat(data, "fixedZ");
        transform.localPosition = transform.localPosition.Vec3(FixedZ);
    }


    /// <summary>
    /// Forwards to the block above only if it can be attacked; the base version always reports
    /// false.
    /// </summary>
    public virtual bool OnSideAttacked(Page page, int attackTime, string with = null)
    {
        if (Over != null)
        {
            if (Over.CanAttack())
            {
                Over.OnSideAttacked(page, attackTime, with);
            }
            return false;
        }
        return false;
    }

    public virtual bool OnSpecialSideAttacked(Page page, int attackTime, string with = null)
    {
        if (Over != null)
        {
            if (Over.CanAttack())
            {
                Over.OnSpecialSideAttacked(page, attackTime, with);
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Repeated hits with the same attackTime and the same with source count toward
    /// _attackedCountLimit. With limit 1, the first hit at time 5 sets the count to 1, and a second
    /// hit at time 5 returns false. A new time or source resets the count. True means this block
    /// itself took the hit; when something is stacked on it, the hit is passed up and false is
    /// returned.
    /// </summary>
    public virtual bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
    {
        if (IsOnState(STATE_LOCK_ATTACK) || IsOnState(STATE_LOCK_SWAP))
        {
            Util.Log("WHAT?", Position, IsOnState(STATE_LOCK_SWAP), IsOnState(STATE_LOCK_ATTACK), State);
        }
        if (!IsOnState(STATE_ALIVE))
        {
            return false;
        }

        if (attackTime == _attackedTime && _attackedWith == with)
        {
            if (_attackedCount == _attackedCountLimit)
            {
                return false;
            }
        }
        else
        {
            _attackedCount = 0;
        }
        _attackedWith = with;
        _attackedCount++;
        _attackedTime = attackTime;

        if (Over != null)
        {
            if (Over.CanAttack())
            {
                Over.OnAttacked(page, attackTime, direction, with);
            }
            return false;
        }
        return true;
    }



    public virtual string GetGoalId()
    {
        return TypeID;
    }


    public virtual void SetGlobalMasking(bool v)
    {
        if (_particleRenderers == null || _particleRenderers.Length == 0)
        {
            return;
        }
        for (int i = 0 ,iMax = _particleRenderers.Length; i < iMax; i++)
        {
            ParticleSystemRenderer prs = _particleRenderers[i];
            // sharedMaterial is edited, so every renderer using that material moves up one queue
            // slot when v is true.
            prs.sharedMaterial.renderQueue = v ? 3001 : 3000;
        }
    }

    public virtual void ApplyProperties(Dictionary<string, object> properties)
    {
    }

    public virtual void ApplyPropertiesBeforeStart(Dictionary<string, object> properties)
    {
    }

    public virtual bool CanSetOver(string typeid, float fixedZ)
    {
        return false;
    }

    /// <summary>
    /// Searches only the blocks above, not this one.
    /// </summary>
    public bool HasOver(string typeid)
    {
        if (Over != null)
        {
            if (Over.TypeID == typeid)
            {
                return true;
            }
            return Over.HasOver(typeid);
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest block above that is a T, or null.
    /// </summary>
    public T GetOverBlock<T>() where T : Block
    {
        if (Over != null)
        {
            if (Over is T)
            {
                return Over as T;
            }
            return Over.GetOverBlock<T>();
        }
        return null;
    }



    public virtual bool CanSpecialSideAttack()
    {
        if (Over != null)
        {
            return Over.CanSpecialSideAttack();
        }
        // Reached only on the top block, so TopBlock is this block here.
        return TopBlock is NormalBlock || TopBlock is SpecialBlock;
    }
    public virtual bool AllowedSpecialSideAttack()
    {
        if (Over != null)
        {
            return Over.AllowedSpecialSideAttack();
        }
        return false;
    }

    public virtual void OnBounce()
    {
    }
    public virtual void OnBeginDrop()
    {
    }

    /// <summary>
    /// Fires only in weekly tour mode. The point is shifted right by 0.4 of a cell width unless the
    /// column is 10, then converted to world space by the page transform.
    /// </summary>
    public static void FireScoreEvent(Page page, Position p, int score)
    {
        if (Session.IsWeeklyTourMode())
        {
            var lp = Page.GetLocalPosition(p);
            if (p.col != 10)
            {
                lp.x += Size.x * 0.4f;
            }
            Game_GetScore gs = new Game_GetScore
            {
                score = score,
                position = page.transform.TransformPoint(lp)
            };
            EventManager.TriggerEvent(EventName.Game_GetScore, gs);
        }
    }


    /// <summary>
    /// sp is local to the page and is converted to world space.
    /// </summary>
    public static void FireScoreEvent(Page page, Vector3 sp, int score)
    {
        Game_GetScore gs = new Game_GetScore
        {
            score = score,
            position = page.transform.TransformPoint(sp)
        };
        EventManager.TriggerEvent(EventName.Game_GetScore, gs);
    }

    /// <summary>
    /// sp is used as a world position without conversion.
    /// </summary>
    public static void FireScoreEvent(Vector3 sp, int score)
    {
        Game_GetScore gs = new Game_GetScore
        {
            score = score,
            position = sp
        };
        EventManager.TriggerEvent(EventName.Game_GetScore, gs);
    }

    /// <param name="resetPage">
    /// true if remove page block. false if it keep its page data.
    /// this should be true when it's from some other methods. This should be false when it's from stacked obstacles(ther own method)
    /// </param>
    public virtual void DestroyObstacle(Page page, bool resetPage = true, UnityAction cb = null)
    {
        // A block that is not alive completes at once.
        if (!IsOnState(STATE_ALIVE))
        {
            cb?.Invoke();
            return;
        }
        // Counts pending completions: one for this block's removal, plus one if the block above is
        // destroyable. cb fires when the count reaches zero, in whichever order they finish.
        var cbCount = 1;

        if (Over is IDestoryableObstacle)
        {
            cbCount++;
            Over.DestroyObstacle(page, false, () =>
            {
                cbCount--;
                if (cbCount == 0)
                {
                    cb?.Invoke();
                }
            });
        }
        PlayRemoveAni(() =>
        {
            RemoveSelf(page, resetPage);
            cbCount--;
            if (cbCount == 0)
            {
                cb?.Invoke();
            }
        });
    }

    /// <summary>
    /// Offsets to the middle of a multi-cell block; for a 2x2 block, each axis gains
    /// 1*0.72*0.5=0.36.
    /// </summary>
    public Vector3 CenterPosition()
    {
        var ret = transform.localPosition;
        ret.x += (BlockSize.col - 1) * Size.x * 0.5f;
        ret.y += (BlockSize.row - 1) * Size.y * 0.5f;
        return ret;
    }

    protected bool _recording;
    /// <summary>
    /// If the previous turn is still recording, it is ended first, so OnEndedTurn runs once for
    /// each started turn.
    /// </summary>
    public virtual void OnStartedTurn(Page page)
    {
        if (_recording)
        {
            OnEndedTurn(page);
        }
        _recording = true;
    }
    /// <summary>
    /// Returns true only for the first call after OnStartedTurn.
    /// </summary>
    public virtual bool OnEndedTurn(Page page)
    {
        if (!_recording)
        {
            return false;
        }
        _recording = false;
        return true;
    }
}
