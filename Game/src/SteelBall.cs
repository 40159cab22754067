/*
 * A crushable object whose removal hides its image, spins a pooled drop effect in front of the
 * camera and reports removal after a short delay. Reuse shows the image again.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;

public class SteelBall : CrushableObject {
    public const string ID = "steelball";

    public SteelBall() {
    }

    private static CryptInt _score = new CryptInt(200);
    public override int Score {
        get {
            return Mathf.RoundToInt(_score.Get() * (((float)InitLife / DefaultLife))/10) * 10;
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
        base.PlayRemoveAni(callback, with);
        SoundManager.Instance.PlayEffect("obstacle_steelball");
        Vector3 pos = transform.position;
        // The effect is parented to the main camera and placed at the ball's world position, with
        // z forced to 0.105.
        pos.z = 0.105f;
        AniHelper remove = EffectPool.Instance.GetItem<AniHelper>("steelball_remove", Camera.main.transform);
        remove.transform.position = pos;
        FireScoreEvent();
        SoundManager.Instance.PlayEffect("obstacle_oddryball");

        transform.Find("img").gameObject.SetActive(false);
        // MinVelocity is used as the number of seconds to wait before CBID_REMOVE is reported.
        DOVirtual.DelayedCall(MinVelocity, ()=> {
            Callback(CBID_REMOVE);
        }).SetTarget(transform);
        // Spins the effect 360 degrees every 5 seconds and loops forever. The effect returns to
        // the pool when DropEffect finishes playing.
        remove.transform.DOLocalRotate(new Vector3(0, 0, 360), 5, RotateMode.LocalAxisAdd).SetLoops(-1);

        remove.GetComponent<DropEffect>().Play(() => {
            EffectPool.Instance.ReleaseItem(remove);
        });
    }

    public override void OnReuse() {
        base.OnReuse();
        transform.Find("img").gameObject.SetActive(true);
    }
}
