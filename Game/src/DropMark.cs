/*
 * Animates a pooled marker made of two sprites. Each sprite fades from alpha 0.75 to 0 while
 * sliding down 0.25 over two seconds. The second starts one second after the first, so they run
 * half a cycle apart. Each sprite restarts itself when it finishes; if the two have drifted into
 * step, both are stopped and the staggered pair is restarted.
 */
using UnityEngine;
using DG.Tweening;

public class DropMark : ObjectPoolItem
{
    private SpriteRenderer _img0;
    private SpriteRenderer _img1;

    protected override void Started()
    {
        base.Started();

        _img0 = transform.FindComponent<SpriteRenderer>("img0");
        _img1 = transform.FindComponent<SpriteRenderer>("img1");

        StartAni();
    }

    void StartAni()
    {
        _img0.color = new Color(1, 1, 1, 0.75f);
        _img1.color = new Color(1, 1, 1, 0.75f);

        _img0.transform.localPosition = Vector3.zero;
        _img1.transform.localPosition = Vector3.zero;

        StartAni(_img0);

        DOVirtual.DelayedCall(1.0f, delegate
        {
            StartAni(_img1);
        }).SetTarget(this.transform);
    }

    void StartAni(SpriteRenderer img)
    {
        img.DOFade(0, 2.0f).SetEase(Ease.Linear);

        img.transform.DOLocalMoveY(-0.25f, 2.0f).SetEase(Ease.Linear).OnComplete(delegate
        {
            // Images closer than 0.05 in y have fallen into step, so their tweens are killed and
            // both restart from zero with the one-second offset.
            if (Mathf.Abs(_img0.transform.localPosition.y - _img1.transform.localPosition.y) < 0.05f)
            {
                _img0.transform.DOKill();
                _img1.transform.DOKill();
                _img0.DOKill();
                _img1.DOKill();
                StartAni();
            }
            else
            {
                img.color = new Color(1, 1, 1, 0.75f);
                img.transform.localPosition = new Vector3(0, 0, 0);
                StartAni(img);
            }
        });
    }
}
