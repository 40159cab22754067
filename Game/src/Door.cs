/*
 * Models a door obstacle that a first hit must open before later hits can wear it down, and that
 * shuts again after a number of turn ends. OnChangedLife opens the door and sets _waitTurn.
 * SubLife only takes life while _opened is set. OnEndedTurn counts _waitTurn down and closes the
 * door when it reaches zero. OnReuse restores full life, the closed state and the reset animation
 * for a pooled instance.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Door : CrushableObstacle
{
    public const string ID = "door";
    private static CryptInt _score = new CryptInt(500);

    private bool _opened;
    private int _waitTurn;

    public Door()
    {
    }

    public override int Score
    {
        get
        {
            // Scales the base score by InitLife/DefaultLife and rounds to the nearest 10; e.g. 500
            // with InitLife 1 and DefaultLife 3 gives 166.67, then 16.67 rounds to 17, so 170.
            return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
        }
    }

    public bool Opened
    {
        get
        {
            return _opened;
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        AniHelper.Play("door_remove", 0);
        SoundManager.Instance.PlayEffect("obstacle_woodbox_break");
        SoundManager.Instance.PlayEffect("obstacle_carrot");

        ShowRemoveEffect();
        FireScoreEvent();

        // CBID_REMOVE goes out only when the remove animation raises an event, and the listener
        // clears itself first so a later event cannot report the removal again.
        AnimationListener.SetListener((ev) =>
        {
            AnimationListener.ClearListener();
            Callback(CBID_REMOVE);
        });

    }


    void ShowRemoveEffect()
    {
        var effect = EffectPool.Instance.GetItem<Transform>("door_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(1, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse()
    {
        base.OnReuse();
        Life = DefaultLife;
        _opened = false;
        _waitTurn = 0;
        ResetAni();
    }

    private void ResetAni()
    {
        AniHelper.Play("door_reset");
    }

    protected override void SubLife(string with)
    {
        // A closed door absorbs a hit without losing life; only an opened door can be damaged.
        if (_opened)
            Life--;
    }

    public override void OnChangedLife(bool attacked)
    {
        base.OnChangedLife(attacked);
        OnStarted(() =>
        {
            if (attacked)
            {
                if (!_opened)
                {
                    // While _recording is set the door stays open for one more turn end, because
                    // OnEndedTurn closes it only when _waitTurn counts down to zero.
                    if (_recording)
                        _waitTurn = 2;
                    else
                        _waitTurn = 1;
                    _opened = true;
                    AniHelper.Play("door_open");


                    SoundManager.Instance.PlayEffect("door_open");

                    var name = "eggmonina_s_hit";
                    float time = 0.5f;
                    var p = Util.Vec3(transform.localPosition, 0.1f);
                    // Centres the hit effect on a multi-cell door by adding half a block per extra
                    // column or row, so a 2-column door moves 0.5 block in x; the random term
                    // minus 0.4 block then scatters it around that centre.
                    p.x += (BlockSize.col - 1) * Block.Size.x * 0.5f;
                    p.y += (BlockSize.row - 1) * Block.Size.y * 0.5f;
                    p.x += Util.Random(0, Block.Size.x * 0.8f) - Block.Size.x * 0.4f;
                    p.y += Util.Random(0, Block.Size.y * 0.8f) - Block.Size.y * 0.4f;

                    var effect = EffectPool.Instance.GetItem<Transform>(name, p, transform.parent);
                    DOVirtual.DelayedCall(time, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(transform.parent);
                }
            }
            else
            {
                ResetAni();
            }
        });
    }

    public override bool OnEndedTurn(Page page)
    {
        // Returns false and counts nothing when the base declines, when no close is pending or
        // when the door is not alive; true means this turn end was spent on the countdown.
        if (!base.OnEndedTurn(page) || _waitTurn == 0)
            return false;
        if (State != STATE_ALIVE)
            return false;

        _waitTurn--;
        if (_waitTurn == 0)
        {
            _opened = false;
            AniHelper.Play("door_close");
            SoundManager.Instance.PlayEffect("door_close");
        }
        return true;
    }
}
