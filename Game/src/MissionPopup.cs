/*
 * Shows a level's goals before play and can drop in a clock for time-attack levels. SetMission and
 * UpdateGoal defer their work through OnStarted until the popup has started. SetMission builds the
 * goal icons and switches between the normal and hard backgrounds, and UpdateGoal then writes
 * counts onto those icons, so it relies on SetMission having filled _icons. CheckShowClock uses
 * the clock found in Started and reports through its callback whether it was shown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;

public class MissionPopup : BasePopup
{
	GoalIcon[] _icons;
    AniHelper _clock;
    
    protected override void OnDestroy ()
    {
        base.OnDestroy ();

        _icons = null;
        _clock = null;
    }

    protected override void Started ()
    {
		base.Started ();

        // CheckShowClock dereferences this, so it must run after Started.
        _clock = TransformUtil.FindComponent<AniHelper>(transform, "dt_clock");
	}

	public virtual void SetMission (Config.Goal goal, bool hardLevel)
	{
		OnStarted (() =>
		           {
			GoalIcon icons = TransformUtil.FindComponent<GoalIcon>(transform, "goalIcon");

            _icons = GoalIcon.SetIcons(goal, icons, 30f, false);

            // The hard flag shows one background and text pair and hides the other.
            transform.Find("bg").gameObject.SetActive(!hardLevel);
            transform.Find("txtGoal").gameObject.SetActive(!hardLevel);
            transform.Find("bgHard").gameObject.SetActive(hardLevel);
            transform.Find("txtGoalHard").gameObject.SetActive(hardLevel);
		});
	}

    public virtual void UpdateGoal (Config.Goal goal)
    {
        OnStarted (() =>
                   {
            // Goals with no matching icon are ignored, and every icon sharing a goal id gets the
            // count.
            foreach (var p in goal.Data)
            {
                for (int i = 0; i < _icons.Length; i ++)
                {
                    if (_icons[i].GoalID == p.Key)
                        _icons[i].GoalCount = p.Value;
                }
            }
        });
    }

    public void CheckShowClock (UnityAction<bool> cb)
    {
        if (Session.IsTimeAttackLevel())
        {
            _clock.gameObject.SetActive(true);

            Vector2 final = _clock.RectTransform.anchoredPosition;

            var canvas = TransformUtil.GetParentCanvas(transform).GetComponent<RectTransform>();
            
            // The clock starts above the canvas top at half the height plus 50, for example 690
            // for a height of 1280, then bounces down to y 195 in 0.3 s.
            final.y = canvas.rect.height * 0.5f + 50;
            
            _clock.RectTransform.anchoredPosition = final;

            _clock.RectTransform.DOAnchorPosY(195, 0.3f)
                .SetEase(Ease.OutBounce);

            DOVirtual.DelayedCall(0.1f, () =>
                                  {
                _clock.Play("dt_clock");
            })
                .SetTarget(transform);

            DOVirtual.DelayedCall(0.3f, () =>
                                  {
                SoundManager.Instance.PlayEffect("dt_clock", -1);
            })
                .SetTarget(transform);

            // The callback gets true 0.8 s later, after the clock has played; for other levels it
            // gets false synchronously.
            DOVirtual.DelayedCall(0.8f, () => 
                                  {
                cb(true);
            });
        }
        else
        {
            cb(false);
        }
    }
}
