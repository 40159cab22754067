/*
 * Shows a waiting indicator with three bouncing images, counting Show and Hide calls so nested
 * waits keep it visible until the last Hide. Instances with NonStatic set skip the singleton
 * check.
 */
using DG.Tweening;
using UnityEngine;

public class WaitingUI : MonoBehaviourEx
{
    private float _showTime;
    private int _showCount;

    public bool NonStatic;

    private static WaitingUI _instance;
    public static WaitingUI Instance { get { return _instance; } }

    private void Awake()
    {
        // NonStatic instances neither register nor get destroyed as duplicates.
        if (NonStatic)
            return;

        if (_instance == null)
            _instance = this;
        else
        {
            Destroy(gameObject);
            return;
        }
    }

    protected override void Started()
    {
        base.Started();

        if (NonStatic == false && _instance != this)
            return;

        Shake();

        transform.Find("waitingUI").gameObject.SetActive(false);
    }

    /// <summary>
    /// Jumps and shakes i0, i1 and i2 one second apart; 0.5 s after the last shake finishes, the
    /// whole cycle restarts.
    /// </summary>
    private void Shake()
    {
        Shake(transform.Find("waitingUI/i0"), 0f);
        Shake(transform.Find("waitingUI/i1"), 1f);
        Shake(transform.Find("waitingUI/i2"), 2f).OnComplete(delegate ()
        {
            DOVirtual.DelayedCall(0.5f, delegate ()
            {
                Shake();
            }).SetTarget(transform);
        });
    }

    private Tween Shake(Transform img, float delay)
    {
        img.DOLocalJump(new Vector3(img.localPosition.x, 0f, 0f), 10f, 2, 0.7f).SetDelay(delay);
        return img.DOShakeRotation(0.8f, new Vector3(0f, 0f, 5f), 0, 90, true).SetDelay(delay);
    }

    public void Show()
    {
        _showCount++;

        if (_showCount > 0)
            transform.Find("waitingUI").gameObject.SetActive(true);
    }

    public void Hide()
    {
        _showCount--;

        // Only exactly 0 hides: Show, Show, Hide leaves the count at 1 and the indicator up.
        if (_showCount == 0)
            transform.Find("waitingUI").gameObject.SetActive(false);
    }
}
