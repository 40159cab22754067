/*
 * Medium hotdig of 1 by 2 cells; removal plays the collect sound and, 0.016 s later, reports
 * through Callback(CBID_REMOVE, 1).
 */
using DG.Tweening;

/* M 크기의 핫도그. */
public class HotdigM : Hotdig {
    public const string ID = "hotdig_m";

    public HotdigM() {
        _blockSize.Reset(1, 2);
    }

    public override void PlayRemoveAni(UnityEngine.Events.UnityAction callback = null, string with = null) {
        SoundManager.Instance.PlayEffect("hotdig_collect");
        base.PlayRemoveAni(callback, with);
        DOVirtual.DelayedCall(0.016f, delegate {
            Callback(CBID_REMOVE, 1);
        }, true).SetTarget(transform);
    }
}
