/*
 * Shows the quest's collection board. Each of the 17 decorations is lit or blacked out from
 * ChristmasQuest's saved flags, indices queued in NewObjects are revealed with a staggered
 * animation and a spinning highlight, and a gauge shows the count. Until every piece is found,
 * Update ticks a countdown to the event end and the reward panel follows RewardType. Once
 * complete, the ended panel shows, and closing opens the reward box popup if the gift is unclaimed
 * and RewardInfo is set.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.UI;

public class ChristmasQuestPopup : BasePopup
{
	private ImageText _time;
	private MultiLangHelper _txtTime;

	bool allCollected;
	/// <summary>
	/// Indices to animate as newly found; Refresh consumes this list and clears it.
	/// </summary>
	public static List<int> NewObjects = new List<int>();

	RectTransform highlight;
	/// <summary>
	/// Spinning highlight clones, reused by their position in the reveal order; Refresh destroys
	/// any beyond the number it used.
	/// </summary>
	List<RectTransform> highlgihts = new List<RectTransform>();

	protected override void Started()
	{
		base.Started();

		_time = TransformUtil.FindComponent<ImageText>(transform, "in_progress/endIn/time");
		_txtTime = TransformUtil.FindComponent<MultiLangHelper>(transform, "in_progress/endIn/txtTime");

		TransformUtil.FindComponent<ButtonHelper>(transform, "ended/btnOK").OnClicked = OnClickedClose;


		highlight = TransformUtil.FindComponent<RectTransform>(transform, "christmas_illustration/highlight");
		highlight.gameObject.SetActive(false);
		Refresh();
	}

	float _lastUpdateTime;


	protected override void OnClickedClose(ButtonHelper btn, Vector2 p)
	{
		// The reward box takes over this popup's OnClosed callback, and clearing it here keeps
		// this popup's own close from firing it as well.
		if (allCollected && !ChristmasQuest.IsCollectedGift() && ChristmasQuest.RewardInfo != null)
		{
			ChristmasRewardBoxPopup popup = ChristmasRewardBoxPopup.Load();
			popup.OnClosed = OnClosed;
			OnClosed = null;
		}

		base.OnClickedClose(btn, p);
	}

	private void ShowNewObject(Transform highlightParent, Image deco, int i, int count)
	{
		RectTransform effectInstance = null;
		if (count < highlgihts.Count) effectInstance = highlgihts[count];
		else
		{
			effectInstance = Instantiate(highlight, highlightParent);
			effectInstance.anchoredPosition = deco.rectTransform.anchoredPosition;
			effectInstance.gameObject.SetActive(true);
			effectInstance.DORotate(new Vector3(0, 0, 360), 36, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).SetLoops(-1);
			highlgihts.Add(effectInstance);
		}


		deco.color = Color.black;
		// Staggers the reveals: the first new piece lights at 0.4 s and the third at 0.8 s, and
		// the color, the punch and the sound share that delay.
		float delay = count * .2f + 0.4f;
		deco.DOColor(Color.white, .4f).SetDelay(delay);
		deco.rectTransform.DOPunchScale(new Vector3(.2f, .2f), .4f, 10, 1).SetDelay(delay);

		DOVirtual.DelayedCall(delay, delegate {
			SoundManager.Instance.PlayEffect("ending_collectcoin");
		}).SetTarget(transform);
	}

	void Refresh()
	{
		Transform PopArea = transform.Find("christmas_illustration");	
		Transform highlightParent = transform.Find("christmas_illustration/highlights");

		// The collected count is taken once, and the same count drives allCollected, the gauge and
		// the label.
		int c = 0;
		for (int i = 16; i >= 0; i--)
		{
			if (ChristmasQuest.IsCollected(i)) c++;
		}

		allCollected = c == 17;
		int addCount = 0;
		// Runs from deco17 down to deco01, so the reveal stagger follows descending index.
		for (int i = 16; i >= 0; i--)
		{
			Image deco = TransformUtil.FindComponent<Image>(PopArea, "deco" + (i + 1).ToString("D2"));
			var isCollected = ChristmasQuest.IsCollected(i);
			if (!allCollected && NewObjects.IndexOf(i) > -1)
			{
				deco.color = Color.black;
				deco.color = Color.white;
				ShowNewObject(highlightParent, deco, i, addCount);
				addCount++;
			}
			else if (isCollected)
			{
				deco.color = Color.white;
			}
			else
			{
				deco.color = Color.black;
			}
		}
		NewObjects.Clear();

		// Removes highlights left from an earlier Refresh that this one didn't reuse.
		for (int i = highlgihts.Count - 1; i >= addCount; i--)
		{
			TransformUtil.Destroy(highlgihts[i].gameObject);
			highlgihts.RemoveAt(i);
		}

		if (allCollected)
		{
			transform.Find("in_progress").gameObject.SetActive(false);
			transform.Find("ended").gameObject.SetActive(true);
			TransformUtil.FindComponent<ButtonHelper>(transform, "ended/btnOK").SetAutoDisable();
		}
		else
		{
			var m = TransformUtil.FindComponent<MultiLangHelper>(transform, "in_progress/Text");
			if (UserInfo.Instance.Level < 850)
			{
				// 레벨 낮았던 유저
				m.Code = "christmas_desc2";
			}
			else
			{
				m.Code = "christmas_desc";
			}
			m.Refresh();

			transform.Find("in_progress").gameObject.SetActive(true);
			transform.Find("ended").gameObject.SetActive(false);



			// RewardInfo is expected to be set while the quest is incomplete. RewardType 1 shows
			// the three start-item counts, and any other value shows the coin count.
			if (ChristmasQuest.RewardType == 1) // 강화
			{
				transform.Find("in_progress/reward2").gameObject.SetActive(false);
				if (
					ChristmasQuest.RewardInfo.gifts.ContainsKey("startitem_rocket") &&
					ChristmasQuest.RewardInfo.gifts.ContainsKey("startitem_bomb") &&
					ChristmasQuest.RewardInfo.gifts.ContainsKey("startitem_raygun")
					)
				{
					transform.Find("in_progress/reward1").gameObject.SetActive(true);
					TransformUtil.FindComponent<Text>(transform, "in_progress/reward1/txt1").text = "X" + ChristmasQuest.RewardInfo.gifts["startitem_rocket"].Get().ToString("N0");
					TransformUtil.FindComponent<Text>(transform, "in_progress/reward1/txt2").text = "X" + ChristmasQuest.RewardInfo.gifts["startitem_bomb"].Get().ToString("N0");
					TransformUtil.FindComponent<Text>(transform, "in_progress/reward1/txt3").text = "X" + ChristmasQuest.RewardInfo.gifts["startitem_raygun"].Get().ToString("N0");
				}
				else
				{
					transform.Find("in_progress/reward1").gameObject.SetActive(true);
				}
			}
			else
			{
				transform.Find("in_progress/reward1").gameObject.SetActive(false);
				transform.Find("in_progress/reward2").gameObject.SetActive(true);
				if (ChristmasQuest.RewardInfo.gifts.ContainsKey("coin"))
				{
					transform.Find("in_progress/reward2").gameObject.SetActive(true);
					TransformUtil.FindComponent<Text>(transform, "in_progress/reward2/txt1").text = "X " + ChristmasQuest.RewardInfo.gifts["coin"].Get().ToString("N0");
				}
				else
				{
					transform.Find("in_progress/reward2").gameObject.SetActive(false);
				}

			}
		}

		RectTransform gray = TransformUtil.FindComponent<RectTransform>(transform, "in_progress/progress/gauage");
		// The width grows from 30 with no pieces to 380 with all 17; 8 pieces give 30 + 350×8/17 ≈
		// 194.7.
		gray.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 30 + 350 * (c / 17f));
		Text txt = TransformUtil.FindComponent<Text>(transform, "in_progress/progress/txt");
		txt.text = c + " / 17";
	}

	void Update()
	{
		if (allCollected) return;
		// Real time keeps the countdown stepping every 0.3 s even when the time scale changes.
		if (Time.realtimeSinceStartup - _lastUpdateTime > .3f)
		{
			_lastUpdateTime = Time.realtimeSinceStartup;
			RefreshTime();
		}
	}

	void RefreshTime()
	{
		if (transform.Find("in_progress/endIn").gameObject.activeSelf == false) return;


		var time = ReqManager.EventEndTime - Util.NowUnixTimeStamp();
		// Once the event has ended the popup closes itself if it can, and it returns either way.
		if (time < 0)
		{
			if (Closable) Close();
			return;
		}

		// 적어도 1일 이상 => xxx일 xxx시간
		// 적어도 1일 미만 => xx:xx:xx

		var day = time / 86400;
		// Splits the seconds left into days, hours, minutes and seconds: 90061 gives 1 day, 1
		// hour, 1 minute and 1 second.
		time = time % 86400;

		var hour = time / 3600;
		time = time % 3600;

		var min = time / 60;
		time = time % 60;

		// With a day or more left, the localized day and hour text is shown; below that, the
		// digital HH:MM:SS label is shown, with 3725 s as 01:02:05. Each swap of labels realigns
		// their parent.
		if (day > 0)
		{
			_txtTime.SetText(MultiLang.Get("#d").Replace("$$", day.ToString()) + " " + MultiLang.Get("#hh").Replace("$$", hour.ToString()));
			if (_txtTime.gameObject.activeSelf == false)
			{ 
				_txtTime.gameObject.SetActive(true);
				_time.gameObject.SetActive(false);
			}

            _txtTime.transform.parent.GetComponent<UIAlignHelper>().Refresh();
		}
		else
		{ 
			_time.Text = hour.ToString("D2") + ":" + min.ToString("D2") + ":" + time.ToString("D2");
			if (_txtTime.gameObject.activeSelf == true)
			{
				_time.gameObject.SetActive(true);
				_txtTime.gameObject.SetActive(false);
                _time.transform.parent.GetComponent<UIAlignHelper>().Refresh();
			}
		}
	}


	public override void OnReuse()
	{
		base.OnReuse();

		// Before Started has run, Started does the first Refresh itself.
		if (IsStarted) Refresh();
	}
}
