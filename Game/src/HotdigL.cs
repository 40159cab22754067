/*
 * Large hotdig of 2 by 3 cells; removal plays the collect sound and, 0.016 s later, reports
 * through Callback(CBID_REMOVE, 1).
 */
using DG.Tweening;

/* L 크기의 핫도그. */
public class HotdigL : Hotdig {
    public const string ID = "hotdig_l";

    public HotdigL() {
        _blockSize.Reset(2, 3);
    }

    public override void PlayRemoveAni(UnityEngine.Events.UnityAction callback = null, string with = null) {
        SoundManager.Instance.PlayEffect("hotdig_collect");
        base.PlayRemoveAni(callback, with);
        DOVirtual.DelayedCall(0.016f, delegate {
            Callback(CBID_REMOVE, 1);
        }, true).SetTarget(transform);
    }
}
