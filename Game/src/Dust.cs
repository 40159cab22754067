/*
 * Dust is a one-hit obstacle with a flat score. It hides its sprite on removal and runs a drop
 * particle system while falling, which it stops on bounce. CanSetOver decides whether another
 * layer may be placed above it by walking the chain of Over objects.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Dust : CrushableObstacle
{
    private static CryptInt _score = new CryptInt(20);
    public const string ID = "dust";

    public Dust()
    {
    }

    public override int Score
    {
        get
        {
            return _score.Get();
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        SoundManager.Instance.PlayEffect("obstacle_dust");

        var effect = EffectPool.Instance.GetItem<Transform>("dust_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(1.0f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
        transform.FindComponent<SpriteRenderer>("img").gameObject.SetActive(false);
        FireScoreEvent();

        // Removal is reported after a MinVelocity delay rather than on an animation event, since
        // the sprite was already hidden above.
        DOVirtual.DelayedCall(MinVelocity, () => Callback(CBID_REMOVE)).SetTarget(transform);
    }

    public override void OnStarted(UnityAction callback)
    {
        base.OnStarted(callback);
        transform.Find("Particles_drop").gameObject.SetActive(false);
    }

    public override void OnReuse()
    {
        base.OnReuse();
        OnStarted(() =>
        {
            transform.FindComponent<SpriteRenderer>("img").gameObject.SetActive(true);
            transform.FindComponent<ParticleSystem>("Particles_drop").Stop();
        });
    }

    public override void OnBounce()
    {
        transform.FindComponent<ParticleSystem>("Particles_drop").Stop();
    }

    public override void OnBeginDrop()
    {
        var particles = transform.FindComponent<ParticleSystem>("Particles_drop");
        particles.gameObject.SetActive(true);
        particles.Play();
    }

    public override bool CanSetOver(string typeid, float fixedZ)
    {
        // A layer with a fixedZ of exactly 0.49 is never accepted here.
        if (fixedZ == 0.49f)
            return false;

        if (Over != null)
        {
            // Refuses when the layer above is already the same type or sits at or below the
            // requested depth; otherwise the layer above makes the final decision.
            if (Over.TypeID == typeid || Over.FixedZ <= fixedZ)
                return false;

            return Over.CanSetOver(typeid, fixedZ);
        }
        // With nothing above, the new layer needs a smaller FixedZ than this dust, and the dust
        // must still be alive.
        return fixedZ < FixedZ && State == STATE_ALIVE;
    }

}
