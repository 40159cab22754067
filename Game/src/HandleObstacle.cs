/*
 * A handle is a one-life obstacle tied by GroupId to a HandlePipe. Removing it plays a falling,
 * spinning effect, scores, hides the sprite and reports the loss to its pipe. The pipe decides
 * when every handle in the group is finally taken off the board.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HandleObstacle : CrushableObstacle
{
    public const string ID = "handle";
    private static CryptInt _score = new CryptInt(20);

    public int GroupId;
    /// <summary>
    /// Set from outside; OnDisable clears it, so a pooled handle keeps no link to an old pipe.
    /// </summary>
    public HandlePipe Pipe;
    private bool attacked;

    public HandleObstacle()
    {
    }

    public override int Score
    {
        get
        {
            return _score.Get();
        }
    }

    public int PipeLife
    {
        get
        {
            // Zero when the handle is not linked to a pipe.
            return Pipe == null ? 0 : Pipe.Life;
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        // Once the flag is set, further calls do nothing.
        if (attacked)
            return;

        base.PlayRemoveAni(callback, with);
        SoundManager.Instance.PlayEffect("obstacle_steelball");
        DOVirtual.DelayedCall(MinVelocity, () =>
        {
            SoundManager.Instance.PlayEffect("handle_remove");
        }, true);

        var p = transform.position;
        // The effect is parented to the main camera and placed at the handle's world position with
        // a fixed z.
        p.z = 0.105f;
        var effect = EffectPool.Instance.GetItem<AniHelper>("handle_remove", Camera.main.transform);
        effect.Play("handle_remove01");
        effect.transform.position = p;

        FireScoreEvent();

        transform.Find("img").gameObject.SetActive(false);
        // State goes back to STATE_ALIVE after the base call; the handle is removed later, when
        // HandlePipe calls RemoveSelf on every handle of the group.
        State = STATE_ALIVE;

        EventManager.TriggerEvent(EventName.Game_RemovedBlock, this);
        // Spins the effect 360 degrees every 5 seconds with endless loops; the DropEffect callback
        // returns it to the pool when the drop ends.
        effect.transform.DOLocalRotate(new Vector3(0, 0, 360), 5, RotateMode.LocalAxisAdd).SetLoops(-1);
        effect.GetComponent<DropEffect>().Play(() =>
        {
            EffectPool.Instance.ReleaseItem(effect);
        });

        if (Pipe != null)
            Pipe.OnRemovedHandle(this);
    }

    public override void OnStarted(UnityAction callback)
    {
        base.OnStarted(callback);
        // Life is set to 1 and the flag is cleared each time start runs, including from the
        // OnReuse callback.
        Life = 1;
        attacked = false;
    }

    public override void OnReuse()
    {
        base.OnReuse();

        transform.Find("img").gameObject.SetActive(true);
        OnStarted(() =>
        {
            Life = 1;
            attacked = false;
        });
    }

    public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties)
    {
        base.ApplyPropertiesBeforeStart(properties);
        var groupId = JsonUtil.GetInt(properties, "group_id", 0);
        GroupId = groupId;
    }

    public override bool CanSetOver(string typeid, float fixedZ)
    {
        return false;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Pipe = null;
    }
}
