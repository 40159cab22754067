/*
 * An obstacle whose points scale with Moves. On removal it plays a hit effect and a scale punch,
 * and reports completion through Callback(CBID_REMOVE, 1) once the punch ends.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class MovesBlock : CrushableObstacle
{
    public const string ID_5 = "moves5";
    public const string ID_2 = "moves2";

    private static CryptInt _score = new CryptInt(50);

    /// <summary>
    /// Uses integer division: Moves 2 gives 50, Moves 5 gives 100, and Moves 1 gives 0.
    /// </summary>
    public override int Score { get { return _score.Get() * (Moves / 2); } }

    public int Moves = 2;

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        
        var effect = EffectPool.Instance.GetItem<Transform>("eggmonina_m_hit", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(0.5f, () =>
            {
                EffectPool.Instance.ReleaseItem(effect);
            }).SetTarget(effect);

        transform.DOPunchScale(new UnityEngine.Vector3(0.15f, 0.15f, 0), 0.3f).OnComplete(() =>
            {
                Callback(CBID_REMOVE, 1);
            });
    }

    public override void OnReuse()
    {
        base.OnReuse();

        // Set after base.OnReuse, so a pooled instance starts with one life.
        Life = 1;
    }
}
