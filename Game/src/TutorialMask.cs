/*
 * Darkens the screen for a tutorial, leaving holes over given rectangles, and shows a hand that
 * taps or drags. Started scales the "bg" child to cover the camera view, takes the "mask" child as
 * the first hole and hides the object; MaskWithRect and the ShowTapHand overloads reactivate it,
 * and Hide turns it and the hand off. Every hole after the first is a copy of the first.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class TutorialMask : MonoBehaviourEx
{
    private static TutorialMask _instance;
    public static TutorialMask Instance { get { return _instance; } }

    /// <summary>
    /// World-space offsets added to the requested point, placing the hand right of and below the
    /// target; taps use a slightly smaller downward offset than drags.
    /// </summary>
    private static Vector3 HandMargin = new Vector3(0.45f, -0.5f);
    private static Vector3 TapHandMargin = new Vector3(0.45f, -0.4f);

    public float ShowTime = 0;
    private List<Transform> _masks = new List<Transform>();

    private void Awake()
    {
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

        if (_instance != this)
            return;

        // Scale is orthographicSize times 200, so the background grows with the camera's view
        // height; MaskWithRect applies it again on every call.
        transform.Find("bg").localScale = new Vector3(Camera.main.orthographicSize * 200f, Camera.main.orthographicSize * 200f, 1f);

        _masks.Add(transform.Find("mask"));

        gameObject.SetActive(false);
    }

    public void Hide()
    {
        // Tweens are killed only when the hand is active; DOKill on its transform also stops the
        // drag loop, which SetTarget ties to that transform.
        var hand = TransformUtil.FindComponent<Animator>(transform, "tutorial_hand");
        if (hand.gameObject.activeSelf)
        {
            hand.transform.DOKill();
            hand.gameObject.SetActive(false);
        }

        gameObject.SetActive(false);
    }

    public void MaskWithRect(Rect[] rect)
    {
        // Time.time of the latest MaskWithRect call.
        ShowTime = Time.time;

        gameObject.SetActive(true);
        transform.position = Camera.main.transform.position;

        transform.Find("bg").gameObject.SetActive(true);
        transform.Find("bg").localScale = new Vector3(Camera.main.orthographicSize * 200f, Camera.main.orthographicSize * 200f, 1f);

        // Always keeps exactly one mask per rect, copying the first or destroying the extras;
        // _masks[0] must survive, so an empty array only hides it.
        _masks[0].gameObject.SetActive(rect.Length > 0);
        if (_masks.Count < rect.Length)
        {
            for (int i = rect.Length - _masks.Count; i > 0; --i)
            {
                var mask = Instantiate(_masks[0], transform);
                _masks.Add(mask);
            }
        }
        else if (_masks.Count > rect.Length)
        {
            for (int i = _masks.Count - 1; i >= rect.Length && i > 0; --i)
            {
                TransformUtil.Destroy(_masks[i]);
                _masks.RemoveAt(i);
            }
        }

        for (int i = 0; i < rect.Length; ++i)
        {
            // Rect.position is the rect's minimum x,y corner; size is multiplied by 100, so a 1.2
            // by 0.8 rect scales its hole to 120 by 80.
            _masks[i].position = rect[i].position;
            _masks[i].localScale = new Vector3(rect[i].size.x * 100f, rect[i].size.y * 100f, 1f);
        }
    }

    public void ShowTapHand(bool tapAni, Vector3 position, float scaleX = 1f)
    {
        gameObject.SetActive(true);

        var hand = TransformUtil.FindComponent<AniHelper>(transform, "tutorial_hand");
        hand.gameObject.SetActive(true);
        position += TapHandMargin;
        hand.transform.position = position;
        hand.transform.DOKill();

        // A scaleX of -1 mirrors the hand horizontally; the effect child is turned on for taps.
        hand.transform.localScale = new Vector3(scaleX, 1f, 1f);

        hand.OnStarted(() =>
        {
            hand.transform.Find("effect").gameObject.SetActive(true);

            hand.Play("hand_tap");
        });
    }

    public void ShowTapHand(Vector3 startPosition, Vector3 endPosition, float duration = 1.5f)
    {
        gameObject.SetActive(true);

        startPosition += HandMargin;
        endPosition += HandMargin;

        var hand = TransformUtil.FindComponent<AniHelper>(transform, "tutorial_hand");
        hand.gameObject.SetActive(true);
        hand.transform.DOKill();
        hand.transform.position = startPosition;

        hand.transform.localScale = new Vector3(1f, 1f, 1f);

        hand.OnStarted(() =>
        {
            hand.transform.Find("effect").gameObject.SetActive(false);

            hand.Play("hand_reset");

            var seq = DOTween.Sequence();
            // The zero-length DOMove snaps back to the start at the top of each loop, so the hand
            // repeats the drag from start to end without end.
            seq
                .Append(hand.transform.DOMove(startPosition, 0f))
                .Append(hand.transform.DOMove(endPosition, duration))
                .SetLoops(-1);
            seq.Play()
                .SetTarget(hand.transform);
        });
    }
}
