/*
 * Pooled particle-like piece that, once Play is called, moves its transform each frame with a
 * random left or right speed and an upward speed pulled down by growing acceleration, then invokes
 * the callback once after DURATION seconds.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class DropEffect : ObjectPoolItem
{
    const float MIN_SX = 0.5f;
    const float MAX_SX = 0.8f;
    const float MIN_SY = 1f;
    const float MAX_SY = 2f;
    const float AY = -50f;
    const float DURATION = 6f;

    bool playing = false;
    float timer;

    float sx;
    float sy;
    float ay;

    UnityAction cb;
    public void Play(UnityAction callback)
    {
        playing = true;
        timer = 0f;

        cb = callback;
        sx = Util.Random(MIN_SX, MAX_SX) * (Util.Random(0, 1) == 0 ? 1 : -1);
        sy = Util.Random(MIN_SY, MAX_SY);
        ay = 0f;
    }

    // Update is called once per frame
    void Update()
    {
        if (!playing)
        {
            return;
        }

        timer += Time.deltaTime;

        var p = transform.localPosition;

        p.x += sx * Time.deltaTime;
        p.y += sy * Time.deltaTime;

        transform.localPosition = p;

        // ay itself grows by AY each second, so the downward pull keeps getting stronger instead
        // of staying constant.
        ay += AY * Time.deltaTime;
        sy += ay * Time.deltaTime;

        if (timer > DURATION)
        {
            playing = false;
            cb?.Invoke();
        }
    }
}
