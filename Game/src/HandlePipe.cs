/*
 * A pipe groups the handles that share its GroupId and is removed once enough of them are gone.
 * Init builds the segment sprites from a config and sets Life to the config length. Each
 * HandleObstacle reports its removal through OnRemovedHandle, which lowers Life and shows a small
 * effect. At zero, OnRemovedHandle plays a burst on every handle through PlayRemoveEffect, which
 * removes all handles after the last one and hands the pipe to removedCallback.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HandlePipe : ObjectPoolItem
{
    public int GroupId;

    private List<Transform> pipeRenderers = new List<Transform>();
    private List<Transform> effects = new List<Transform>();
    private Position position;
    private int removeAniCount;
    /// <summary>
    /// Filled from outside; only handles in this list affect Life.
    /// </summary>
    public List<HandleObstacle> Handles = new List<HandleObstacle>();
    private Page page;
    private UnityAction<HandlePipe> removedCallback;

    public int Life
    {
        get;
        protected set;
    }


    public void Init(Config.HandleGroup config, Page page, UnityAction<HandlePipe> removedCallback)
    {
        GroupId = config.id;

        // Pieces from an earlier use are released before new ones are taken, so Init can run again
        // on a reused pipe.
        BlockPool.Instance.ReleaseList<Transform>(pipeRenderers);
        BlockPool.Instance.ReleaseList<Transform>(effects);
        this.removedCallback = removedCallback;
        this.page = page;
        Life = config.length;
        removeAniCount = 0;

        position = new Position(config.col, config.row);
        transform.localPosition = Page.GetLocalPosition(new Position(config.col, config.row), 2.6f);

        // The first piece is a start cap, the last an end cap and the rest are middles, each one
        // block plus 0.01 apart. Pieces are stacked vertically when rotated, otherwise laid out
        // horizontally and turned -90 degrees. E.g. length 3 gives start, middle and end at steps
        // 0, 1 and 2; length 1 gives only a start cap.
        for (var i = 0; i < config.length; i++)
        {
            Transform p = null;
            if (i == 0)
                p = BlockPool.Instance.GetItem<Transform>("h_pipe_s", transform);
            else if (i == config.length - 1)
                p = BlockPool.Instance.GetItem<Transform>("h_pipe_e", transform);
            else
                p = BlockPool.Instance.GetItem<Transform>("h_pipe_m", transform);

            if (config.rotated)
                p.localPosition = new Vector3(0, (Block.Size.y + 0.01f) * i, 0);
            else
                p.localPosition = new Vector3((Block.Size.x + 0.01f) * i, 0, 0);

            p.rotation = Quaternion.Euler(0, 0, config.rotated ? 0 : -90);
            pipeRenderers.Add(p);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        pipeRenderers.Clear();
        effects.Clear();
    }

    public void OnRemovedHandle(HandleObstacle ob)
    {
        var i = Handles.IndexOf(ob);
        // Handles that are not in this pipe's list are ignored.
        if (i < 0)
            return;

        Life--;

        // E.g. with Life 3, the first two removals each leave an effect at the handle; the third
        // releases those effects and the pipe pieces, then runs PlayRemoveEffect for every handle.
        if (Life == 0)
        {
            for (int e = 0; e < effects.Count; e++)
            {
                EffectPool.Instance.ReleaseItem(effects[e]);
            }
            effects.Clear();
            BlockPool.Instance.ReleaseList<Transform>(pipeRenderers);
            SoundManager.Instance.PlayEffect("handle_pipe_remove");
            SoundManager.Instance.PlayEffect("handle_pipe_remove1");
            for (i = 0; i < Handles.Count; i++)
            {
                PlayRemoveEffect(i, ob.Position);
            }
        }
        else if (Life > 0)
        {
            var r = position - ob.Position;

            var effect = EffectPool.Instance.GetItem<Transform>("h_pipe_remove1", transform.parent);
            effects.Add(effect);
            var p = ob.transform.localPosition;
            effect.localPosition = Util.Vec3(p, 0.1f);
         }
    }

    void PlayRemoveEffect(int i, Position p)
    {
        var ob = Handles[i];
        var r = ob.Position - p;
        var parent = transform.parent;
        removeAniCount++;

        var effect = EffectPool.Instance.GetItem<Transform>("h_pipe_remove2", parent);
        effects.Add(effect);
        var p2 = ob.transform.localPosition;
        effect.localPosition = Util.Vec3(p2, 0.1f);

        // Each burst returns to the pool after 4 seconds.
        DOVirtual.DelayedCall(4.0f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect.transform);
        // removeAniCount reaches Handles.Count on the last pass of the loop in OnRemovedHandle, so
        // the group is finished once. Handles are unlinked first, since PlayRemoveAni only
        // notifies a pipe through Pipe, so these removals cannot reach OnRemovedHandle again. Then
        // the list is emptied and removedCallback receives this pipe.
        if (removeAniCount == Handles.Count)
        {
            for (i = 0; i < Handles.Count; i++)
            {
                Handles[i].Pipe = null;
                Handles[i].RemoveSelf(page, true, true, false, true);
            }

            Handles.Clear();
            removedCallback(this);
        }
    }
}
