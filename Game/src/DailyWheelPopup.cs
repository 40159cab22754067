/*
 * Runs a daily prize wheel popup with eight slots, where the prize is decided before the wheel
 * turns and the spin animation only lands on it. Started rebuilds the static reward sets, picks a
 * set and a slot from saved keys, a first-time rule or a weighted roll, then lays out the slots.
 * OnClickedSpin rotates the board onto the chosen slot, and OnSpun reveals the prize.
 * OnClickedCollect or OnClickedAd grants the prize and clears the saved choice. _spinStep carries
 * the state across these calls and Update: 0 drifting, 1 spinning, 2 flashing, 3 showing the
 * result. A rewarded ad rolls a new slot in the same set and spins again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

public class DailyWheelPopup : BasePopup {

    /// <summary>
    /// One wheel slot: an item id and its amount, which is wrapped in a CryptLong and read back
    /// through Get.
    /// </summary>
    private class RewardInfo {
        public string itemid;
        public CryptLong count;

        public RewardInfo(string itemid, int count) {
            this.itemid = itemid;
            this.count = new CryptLong(count);
        }
    }

    /// <summary>
    /// Each entry is one complete wheel of eight slots, and _rates holds its weight at the same
    /// index. The lists are static and rebuilt by InitStatic, so every popup instance reads the
    /// same data.
    /// </summary>
    private static List<List<RewardInfo>> _rewards = new List<List<RewardInfo>>();
    private static List<int> _rates = new List<int>();
    /// <summary>
    /// Sum of all weights; Started rolls against it to pick a set.
    /// </summary>
    private static int _totalRates;
    private float _lightTime;
    /// <summary>
    /// _rewardIdx selects the set in _rewards. _rewardSubIdx is the winning slot inside that set,
    /// and after the shuffle in Started it indexes the displayed order.
    /// </summary>
    private int _rewardIdx;
    private int _rewardSubIdx;
    /// <summary>
    /// Maps the count of first-time wheels already shown (key "ndb2") to a set index. Only element
    /// 0 is read, because that branch runs only while the count is below 1.
    /// </summary>
    private static int[] firstRewardIdx = new int[2];
    private static string firstRewardItem;
    /// <summary>
    /// 0 = idle drift, 1 = spinning, 2 = lights flashing after the stop, 3 = prize shown and
    /// waiting for collect.
    /// </summary>
    private int _spinStep;
    private RectTransform _board;
    private bool _collected;
    /// <summary>
    /// Lives captured when a spin starts; the collect handlers use it to decide how many life
    /// rewards fit before the rest go to the inbox.
    /// </summary>
    private int _currentLives;
    /// <summary>
    /// Counts rewarded re-spins. OnSpun offers the ad button only while this is 0.
    /// </summary>
    private int _spinCount;
    /// <summary>
    /// Set once the ad reward arrives, so OnAdClosed knows not to close the popup.
    /// </summary>
    private bool _gotRewarded;

    /// <summary>
    /// Appends a set and its weight together, keeping _rewards, _rates and _totalRates aligned by
    /// index.
    /// </summary>
    private static void AddReward(List<RewardInfo> items, int rate)
    {
        _rewards.Add(items);
        _rates.Add(rate);
        _totalRates += rate;
    }

    /// <summary>
    /// Clears and rebuilds the static tables, so repeated calls do not pile up duplicate sets or
    /// inflate _totalRates.
    /// </summary>
    public static void InitStatic()
    {
        _rewards.Clear();
        _rates.Clear();
        _totalRates = 0;
        // Weights are 50, 25, 25 and 0, so the running sums in Started are 50, 75, 100, 100. A
        // roll of 60 picks set 1, and the zero-weight last set adds nothing to the total.
        AddReward(new List<RewardInfo>(new RewardInfo[]{ new RewardInfo("startitem_bomb", 1),new RewardInfo("startitem_rocket", 1),new RewardInfo("startitem_raygun", 1),new RewardInfo("coin", 200),new RewardInfo("life", 3),new RewardInfo("life", 2),new RewardInfo("startitem_rocket", 1),new RewardInfo("gameitem_hammer", 1)}),50);
        AddReward(new List<RewardInfo>(new RewardInfo[]{new RewardInfo("startitem_bomb", 1),new RewardInfo("startitem_rocket", 1),new RewardInfo("startitem_raygun", 1),new RewardInfo("gameitem_hammer", 1),new RewardInfo("life", 3),new RewardInfo("gameitem_hammer", 1),new RewardInfo("startitem_bomb", 1),new RewardInfo("gameitem_hammer", 1)}),25);
        AddReward(new List<RewardInfo>(new RewardInfo[]{new RewardInfo("startitem_bomb", 1),new RewardInfo("startitem_rocket", 1),new RewardInfo("startitem_raygun", 1),new RewardInfo("gameitem_rocket_v", 1),new RewardInfo("life", 4),new RewardInfo("gameitem_rocket_h", 1),new RewardInfo("startitem_bomb", 1),new RewardInfo("gameitem_hammer", 1)}),25);
        AddReward(new List<RewardInfo>(new RewardInfo[]{new RewardInfo("gameitem_hammer", 1),new RewardInfo("gameitem_hammer", 2),new RewardInfo("coin", 300),new RewardInfo("gameitem_rocket_v", 1),new RewardInfo("gameitem_rocket_h", 1),new RewardInfo("infinitylife", 3600),new RewardInfo("coin", 400),new RewardInfo("gameitem_hammer", 1)}),0);

        // Points the first-time wheel at the last set, the only one holding "infinitylife", and
        // names that item as the forced prize.
        firstRewardIdx[0] = _rewards.Count - 1;
        firstRewardItem = "infinitylife";
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _lights = null;
        _lightSprites = null;
        _board = null;
    }

    /// <summary>
    /// Builds the wheel and fixes its outcome before any spin. The choice is saved so reopening the
    /// popup shows the same prize until it is collected.
    /// </summary>
    protected override void Started()
    {
        base.Started();

        // The lists are rebuilt here, before the saved slot index is read, so "dbi2s" indexes the
        // freshly built, unshuffled order.
        InitStatic();

        SoundManager.Instance.PlayEffect("dailybonus_enter");

        ButtonHelper btnSpin = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        btnSpin.SetAutoDisable(1, false);
        btnSpin.OnClicked = OnClickedSpin;

        // Eight light images, one per 45-degree slot; the spin tween and the flashing in Update
        // index them by position.
        for (int i = 0; i <= 7; ++i)
            _lights.Add(TransformUtil.FindComponent<Image>(transform, "frame/light" + i));

        for (int i = 1; i <= 4; ++i)
            _lightSprites[i - 1] = Common.Instance.LoadResource<Sprite>("ui/roulette/img03_0" + i);

        List<RewardInfo> rewardItems = null;
        // First-time path: while "ndb2" is below 1 and the player is under level 20, the prize is
        // forced to the infinite-life slot of the set that firstRewardIdx selects.
        if (SaveHelper.Instance.GetInt("ndb2", 0) < 1 && UserInfo.Instance.Level < 20)
        {
            // "ndb2" is 0 here, so this reads firstRewardIdx[0], the last set. The loop below
            // finds the slot whose id equals firstRewardItem.
            _rewardIdx = firstRewardIdx[SaveHelper.Instance.GetInt("ndb2", 0)];
            rewardItems = _rewards[_rewardIdx];
            for (int i = 0; i < rewardItems.Count; ++i)
            {
                if (rewardItems[i].itemid == firstRewardItem)
                {
                    _rewardSubIdx = i;
                    break;
                }
            }
            // Saves the forced choice and bumps "ndb2", so this path runs only once.
            SaveHelper.Instance.Put("dbi2", _rewardIdx, false);
            SaveHelper.Instance.Put("dbi2s", _rewardSubIdx, false);
            SaveHelper.Instance.Put("ndb2", SaveHelper.Instance.GetInt("ndb2", 0) + 1, true);
        }
        else if (SaveHelper.Instance.GetInt("dbi2", -1) > -1)
        {
            // A pending unclaimed result exists. An out-of-range saved set or slot is replaced by
            // a random valid one, so the indexing below stays in bounds.
            _rewardIdx = SaveHelper.Instance.GetInt("dbi2", 0);
            if (_rewardIdx >= _rewards.Count)
            {
                _rewardIdx = Util.Random(0, _rewards.Count - 1);
            }
            rewardItems = _rewards[_rewardIdx];
            _rewardSubIdx = SaveHelper.Instance.GetInt("dbi2s", 0);
            if (_rewardSubIdx < 0 || _rewardSubIdx >= rewardItems.Count)
            {
                _rewardSubIdx = Util.Random(0, rewardItems.Count - 1);
            }
        }
        else
        {
            // Weighted roll: the first set whose running sum reaches rndVal wins. With 50/25/25, a
            // roll of 80 passes 50 and 75 and stops at set 2.
            int rndVal = Util.Random(0, _totalRates);
            int accumRate = 0;
            _rewardIdx = 0;
            for (int i = 0; i < _rewards.Count; ++i)
            {
                accumRate += _rates[i];
                if (rndVal <= accumRate)
                {
                    _rewardIdx = i;
                    break;
                }
            }
            rewardItems = _rewards[_rewardIdx];
            // Up to 100 tries to draw a slot. A "life" slot is redrawn while lives are full or
            // infinite life is active. If all tries land on life, the last draw stands.
            for(int i=0;i<100;++i)
            {
                _rewardSubIdx = Util.Random(0, rewardItems.Count - 1);
                if (rewardItems[_rewardSubIdx].itemid == "life")
                {
                    if (UserInfo.Instance.Life >= UserInfo.MaxLife || UserInfo.Instance.InfinityLife != 0)
                        continue;
                    //생명은 생명 최대 내려갔을때만 당첨되도록|
                }
                break;
            }
            // Persists the roll so closing and reopening the popup keeps the same prize until
            // collect removes these keys.
            SaveHelper.Instance.Put("dbi2s", _rewardSubIdx, false);
            SaveHelper.Instance.Put("dbi2", _rewardIdx, true);
        }

        _board = TransformUtil.FindComponent<RectTransform>(transform, "board");
        RectTransform reward = TransformUtil.FindComponent<RectTransform>(transform, "board/reward");
        RectTransform clone;

        // Keeps a reference to the winning entry, because the shuffle moves it. Searching by
        // reference rather than by id matters since a set can hold several equal entries, such as
        // two hammers.
        RewardInfo info = rewardItems[_rewardSubIdx];
        // The shuffle reorders the list stored in _rewards, so every later read of
        // _rewards[_rewardIdx] sees this displayed order.
        Util.Shuffle(rewardItems, 100);
        for (int i = 0; i < rewardItems.Count; ++i)
        {
            if (System.Object.ReferenceEquals(info, rewardItems[i]))
            {
                _rewardSubIdx = i;
                break;
            }
        }
        // Walks from last to first so the template is cloned before SetReward writes into it. The
        // clones start from the blank template, and the template itself becomes slot 0.
        for (int i = rewardItems.Count - 1; i >= 0; --i)
        {
            if (i != 0)
            {
                clone = GameObject.Instantiate<RectTransform>(reward, _board);
            }
            else
            {
                clone = reward;
            }
            SetReward(clone, rewardItems[i].itemid, rewardItems[i].count.Get());
            // Slot i sits 170 units from the center at -45*i - 22.5 degrees, the middle of its
            // 45-degree sector. For example, slot 2 sits at -112.5.
            Vector2 pos = TransformUtil.RotatePointAroundPivot(new Vector2(0, 170), new Vector2(0, 0), i * -45 - 22.5f);
            clone.anchoredPosition = pos;
            clone.localRotation = Quaternion.Euler(new Vector3(0, 0, i * -45 - 22.5f));
        }

        // Starts the board at a random angle, so the resting pointer gives no hint about the
        // prize.
        _board.localRotation = Quaternion.Euler(new Vector3(0, 0, Util.Random(0, 359)));
    }

    /// <summary>
    /// The next spin opens 12 h after the wheel was opened (ldb2); the notification comes then
    /// (Platform.SetNoti sets none with push off).
    /// </summary>
    void SetNextSpinNoti()
    {
        // Seconds left until the next spin; a past due time is clamped to 0. For example, a spin
        // 10 hours ago leaves 7200.
        long next = SaveHelper.Instance.GetLong(SaveKeys.LastDailyBonus2, 0) + 12 * 3600 - Util.NowUnixTimeStamp();
        Platform.SetNoti(System.TimeSpan.FromSeconds(System.Math.Max(next, 0)), MultiLang.Get("spin"), MultiLang.Get("noti_wheel"));
    }

    /// <summary>
    /// Grants the chosen prize once, since _collected blocks a second click or Escape press. It
    /// then clears the pending keys, schedules the next-spin notice, plays the fly-out effects and
    /// closes the popup.
    /// </summary>
    private void OnClickedCollect(ButtonHelper btn, Vector2 p)
    {
        if (_collected)
            return;
        _collected = true;
        Vector3 pos = btn.transform.position;
        float startDelay = 0;
        // Reads through the same shuffled list that the board shows, so this is the displayed
        // winning slot.
        RewardInfo reward = _rewards[_rewardIdx][_rewardSubIdx];
        SaveHelper.Instance.Remove("dbi2", false);
        SaveHelper.Instance.Remove("gdb2", false);
        ReqManager.Instance.CollectDailyBonus(reward.itemid, reward.count);
        SetNextSpinNoti();

        bool inboxUpdate = false;
        if (reward.itemid == "infinitylife" && reward.count.Get() > 0)
        {
            PopupManager.Instance.ThrowInfinityLife(pos, 1f);
        }
        else if (reward.itemid == "life" && reward.count.Get() > 0)
        {
            // Free room under the life cap at spin time. If there is room for 2 and the prize is 3
            // lives, two fly to the life counter and the third goes to the inbox, which also sets
            // inboxUpdate.
            var maxLife = UserInfo.MaxLife - _currentLives;
            for (int i = 0; i < reward.count.Get(); ++i)
            {
                if (i < maxLife)
                {
                    PopupManager.Instance.ThrowLife(pos, 1f, null, startDelay);
                }
                else
                {
                    inboxUpdate = true;
                    PopupManager.Instance.ThrowLifeToInbox(pos, 1f, null, startDelay);
                }
                startDelay += 0.1f;
            }
        }

        startDelay = 0;
        // Coin rewards always throw five coin effects, whatever the amount, staggered by 0.1 s.
        if (reward.itemid == "coin" && reward.count.Get() > 0)
        {
            for (int i = 0; i < 5; ++i)
            {
                PopupManager.Instance.ThrowCoin(pos, 1f, null, startDelay);
                startDelay += 0.1f;
            }
        }

        // Raises the user-info event after a 1 s delay, and the messages event only when some
        // lives went to the inbox.
        DOVirtual.DelayedCall(1f, () =>
        {
            EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
            if (inboxUpdate)
                EventManager.TriggerEvent(EventName.ChangedMessages, null);
        });

        Close();
    }

    private void OnClickedSpin(ButtonHelper btn, Vector2 p)
    {
        SocialHelper.Instance.ProgressAchievement("ACHIEVEMENT_ID_PLACEHOLDER");
        List<RewardInfo> rewardItems = _rewards[_rewardIdx];
        int loop = 0;
        float ang = 0;
        // Converts the board's current angle into the slot index now under the pointer. For
        // example, 100 degrees gives floor(2.2) = 2.
        int pastRewardIdx = Mathf.Abs(Mathf.FloorToInt(_board.localEulerAngles.z / 45));
        // -2520 is seven full clockwise turns, plus the slot difference times 45 to bring the
        // chosen slot round. From slot 2 to slot 5 this gives -2520 + 135 = -2385.
        ang = -2520 - (((pastRewardIdx - _rewardSubIdx))) * 45;
        // The remainder past a 45-degree boundary of the final angle. Subtracting it snaps the
        // stop onto a slot edge; a normalized end of 235 leaves 10, so the stop moves to 225.
        float f = TransformUtil.NormalizeDegree(_board.localEulerAngles.z + ang) % 45;
        ang -= f;
        // Adds 4 to 41 degrees, so the board stops inside the slot and clear of both edges.
        ang += Util.Random(4, 41);

        // Captures lives before the spin, and ResourceUI stops updating so the counters do not
        // change before the fly-out effects arrive.
        _currentLives = UserInfo.Instance.Life;
        if(PopupManager.Instance.ResourceUI != null)
            PopupManager.Instance.ResourceUI.PauseUpdate();
        // The rotation is relative to the current angle, so ang is the total turn. It runs 8.5 s
        // with the same easing as the light tween below, keeping the two in step.
        _board.DORotate(new Vector3(0, 0, ang), 8.5f, RotateMode.LocalAxisAdd).SetEase(Ease.InOutCubic);

        ButtonHelper btnSpin = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
        btnSpin.RectTransform.DOScale(new Vector3(0, 0, 1), 0.3f).SetEase(Ease.InBack);

        float current = 0;
        float realVal = 0;
        float tick = 45;
        float prevTick = 0;
        // Drives the tick sound and the chasing light from a value that eases from 0 to |ang|.
        // loop is 0, so the duration matches the board's 8.5 s.
        DOTween.To(() => current, (float v) => {
            // Adds the tween's step plus 150 units per second, so ticks and lights keep moving as
            // the board slows. A tick plays each time realVal gains more than 45.
            realVal += Time.deltaTime * 150 + (v - current);
            current = v;
            if (realVal - prevTick > tick)
            {
                SoundManager.Instance.PlayEffect("dailybonus_tick");
                prevTick = realVal;
            }
            // Maps realVal to one of the eight lights. For example, realVal 100 gives
            // floor(100/360*8) = 2.
            int lightIdx = Mathf.FloorToInt((realVal % 360) / 360 * _lights.Count); 
            for (int i = 0; i < _lights.Count; ++i)
            {
                if (lightIdx == i)
                    _lights[i].DOFade(1, 0.2f);
                else if (Util.IsClose(_lights[i].color.a, 1))
                    _lights[i].DOFade(0, 0.2f);
            }
        }, Mathf.Abs(ang), 8.5f + (float)loop / 360 * 0.5f).SetEase(Ease.InOutCubic).OnComplete(OnSpun);

        // Marks the spin as running, so Update stops the idle drift. All lights except the first
        // fade out.
        _spinStep = 1;
        _lightTime = 0.1f;
        for (int i = 1; i < _lights.Count; ++i)
            _lights[i].DOFade(0, 0.2f);
    }

    private List<Image> _lights = new List<Image>();
    /// <summary>
    /// Flips between 1 and -1 on each flash in Update, fading all lights in and out together.
    /// </summary>
    private int _lightFlag = 1;
    private Sprite[] _lightSprites = new Sprite[4];

    /// <summary>
    /// Escape collects the prize only when this popup is on top, the result is showing and it is
    /// not yet collected. The drift and flashing run only while Closable is true.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (PopupManager.Instance.GetLastPopup() == this)
            {
                if (_spinStep == 3)
                {
                    if (!_collected)
                    {
                        OnClickedCollect(TransformUtil.FindComponent<ButtonHelper>(transform, "btnCollect"), Vector2.zero);
                        return;
                    }
                }
            }
        }
        if (!Closable)
            return;
        if (_spinStep == 0)
        {
            // Idle drift of 2 degrees per second before the first spin, or again after a rewarded
            // re-spin resets the step to 0.
            _board.localEulerAngles = new Vector3(0, 0, _board.localEulerAngles.z - Time.deltaTime * 2);
        }
        else if (_spinStep == 2)
        {
            // After the stop, all lights toggle every 0.1 s until OnSpun moves the step to 3.
            _lightTime -= Time.deltaTime;
            if(_lightTime <= 0)
            {
                _lightTime = 0.1f;
                for (int i = 0; i < _lights.Count; ++i)
                    _lights[i].DOFade(_lightFlag == 1 ? 1 : 0, 0.1f);
                _lightFlag *= -1;
            }
        }
    }

    /// <summary>
    /// Grants the current prize exactly as OnClickedCollect does, then plays a rewarded video.
    /// Unlike collect, it does not close the popup itself; the ad callbacks decide.
    /// </summary>
    private void OnClickedAd(ButtonHelper btn, Vector2 p)
    {
        if (_collected)
            return;
        _collected = true;
        Vector3 pos = btn.transform.position;
        float startDelay = 0;
        RewardInfo reward = _rewards[_rewardIdx][_rewardSubIdx];
        SaveHelper.Instance.Remove("dbi2", false);
        SaveHelper.Instance.Remove("gdb2", false);
        ReqManager.Instance.CollectDailyBonus(reward.itemid, reward.count);
        SetNextSpinNoti();

        bool inboxUpdate = false;
        if (reward.itemid == "infinitylife" && reward.count.Get() > 0)
        {
            PopupManager.Instance.ThrowInfinityLife(pos, 1f);
        }
        else if (reward.itemid == "life" && reward.count.Get() > 0)
        {
            var maxLife = UserInfo.MaxLife - _currentLives;
            for (int i = 0; i < reward.count.Get(); ++i)
            {
                if (i < maxLife)
                {
                    PopupManager.Instance.ThrowLife(pos, 1f, null, startDelay);
                }
                else
                {
                    inboxUpdate = true;
                    PopupManager.Instance.ThrowLifeToInbox(pos, 1f, null, startDelay);
                }
                startDelay += 0.1f;
            }
        }

        startDelay = 0;
        if (reward.itemid == "coin" && reward.count.Get() > 0)
        {
            for (int i = 0; i < 5; ++i)
            {
                PopupManager.Instance.ThrowCoin(pos, 1f, null, startDelay);
                startDelay += 0.1f;
            }
        }

        DOVirtual.DelayedCall(1f, () =>
        {
            EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
            if (inboxUpdate)
                EventManager.TriggerEvent(EventName.ChangedMessages, null);
        });

        // Sets LoadingUI.SkipAdOnce and fades out the music before the video plays.
        LoadingUI.SkipAdOnce = true;
        SoundManager.Instance.FadeOutMusic(false, 0);
        AnalyticsHelper.Send("showAds", "reward", "dropGift");
        AdManager.ShowVideo(OnAdRewarded, OnAdClosed);
    }

    /// <summary>
    /// Restores the music, then closes the popup only if no reward came through. A rewarded viewer
    /// stays for the extra spin.
    /// </summary>
    private void OnAdClosed(AdManager.ResultType result)
    {
        SoundManager.Instance.FadeMusic(1f, 0.4f);
        if(IsDead)
        {
            return;
        }
        if (!_gotRewarded)
        {
            Close();
        }
    }

    /// <summary>
    /// Reopens the wheel for one more spin after a watched ad. It clears _collected so the new
    /// prize can be granted, and the 0.1 s delay runs the reset and the spin together.
    /// </summary>
    private void OnAdRewarded()
    {
        if (IsDead)
        {
            return;
        }
        _spinCount++;
        _collected = false;
        _gotRewarded = true;
        ButtonHelper btnOnemore = TransformUtil.FindComponent<ButtonHelper>(transform, "btnOnemore");
        btnOnemore.interactable = false;
        ButtonHelper btnCollect = TransformUtil.FindComponent<ButtonHelper>(transform, "btnCollect");
        btnCollect.interactable = false;
        // Hides the buttons, blind and result panel, and turns the lights back on so the board
        // looks as it did before the first spin.
        DOVirtual.DelayedCall(0.1f, delegate {
            LOGReporter.WatchedAds(3);
            btnOnemore.RectTransform.DOScale(new Vector3(0, 0, 1), 0.3f).SetEase(Ease.OutBack);
            btnCollect.RectTransform.DOScale(new Vector3(0, 0, 1), 0.3f).SetEase(Ease.OutBack);
            transform.Find("frame/blind").gameObject.SetActive(false);
            RectTransform reward = TransformUtil.FindComponent<RectTransform>(transform, "reward");
            reward.Find("highlight").DOKill();
            reward.gameObject.SetActive(false);
            for (int i = 0; i < _lights.Count; ++i)
                _lights[i].gameObject.SetActive(true);
            _spinStep = 0;

            List<RewardInfo> rewardItems = _rewards[_rewardIdx];
            int lastRewardSubIdx = _rewardSubIdx;
            // Rolls a new slot in the same set under the same life rule as Started. The draw is
            // made on the shuffled list the board shows.
            for (int i = 0; i < 100; ++i)
            {
                _rewardSubIdx = Util.Random(0, rewardItems.Count - 1);
                if (rewardItems[_rewardSubIdx].itemid == "life")
                {
                    if (UserInfo.Instance.Life >= UserInfo.MaxLife || UserInfo.Instance.InfinityLife != 0)
                        continue;
                    //생명은 생명 최대 내려갔을때만 당첨되도록|
                }
                break;
            }
            SaveHelper.Instance.Put("dbi2s", _rewardSubIdx, false);
            SaveHelper.Instance.Put("dbi2", _rewardIdx, true);

            // Spins straight away; the button argument is unused because OnClickedSpin looks up
            // btnConfirm itself.
            OnClickedSpin(null, Vector2.zero);
        });
    }

    /// <summary>
    /// Runs when the light tween ends. It holds the flashing for 1.5 s, then shows the prize panel
    /// and, 0.3 s later, the buttons for the result.
    /// </summary>
    private void OnSpun()
    {
        _spinStep = 2;
        for (int i = 0; i < _lights.Count; ++i)
            _lights[i].DOFade(1, 0.2f);

        SoundManager.Instance.PlayEffect("dailybonus_end");
        // Both delayed calls set the transform as their DOTween target, so operations by target
        // can reach them.
        DOVirtual.DelayedCall(1.5f, delegate {
            _spinStep = 3;
            for (int i = 0; i < _lights.Count; ++i)
                _lights[i].gameObject.SetActive(false);

            SoundManager.Instance.PlayEffect("dailybonus_item_show");

            List<RewardInfo> rewardItems = _rewards[_rewardIdx];
            transform.Find("frame/blind").gameObject.SetActive(true);
            RectTransform reward = TransformUtil.FindComponent<RectTransform>(transform, "reward");
            SetGotReward(reward, rewardItems[_rewardSubIdx].itemid, rewardItems[_rewardSubIdx].count.Get());
            reward.gameObject.SetActive(true);
            reward.localScale = new Vector3(0, 0, 1);
            reward.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);

            reward.Find("highlight").DORotate(new Vector3(0, 0, -360), 10, RotateMode.LocalAxisAdd).SetLoops(-1).SetEase(Ease.Linear);

            DOVirtual.DelayedCall(0.3f, delegate {
                // Offers the ad re-spin beside a collect button only for the "default" language
                // and the first spin. Otherwise the spin button is shown again, relabeled
                // "collect".
                if (MultiLang.Current == "default" && _spinCount == 0)
                {
                    ButtonHelper btnOnemore = TransformUtil.FindComponent<ButtonHelper>(transform, "btnOnemore");
                    btnOnemore.gameObject.SetActive(true);
                    if (AdManager.IsReadyVideo())
                    {
                        btnOnemore.interactable = AdManager.IsReadyVideo();
                        btnOnemore.SetAutoDisable(1, true);
                    }
                    else
                    {
                        btnOnemore.interactable = false;
                    }
                    btnOnemore.RectTransform.localScale = new Vector3(0, 0, 1);
                    btnOnemore.RectTransform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
                    btnOnemore.OnClicked = OnClickedAd;
                    ButtonHelper btnCollect = TransformUtil.FindComponent<ButtonHelper>(transform, "btnCollect");
                    btnCollect.interactable = true;
                    btnCollect.gameObject.SetActive(true);
                    btnCollect.SetAutoDisable(1, true);
                    btnCollect.RectTransform.localScale = new Vector3(0, 0, 1);
                    btnCollect.RectTransform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
                    btnCollect.OnClicked = OnClickedCollect;
                }
                else
                {
                    ButtonHelper btnCollect = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
                    btnCollect.interactable = true;
                    btnCollect.SetAutoDisable(1, true);
                    MultiLangHelper cvtCollect = TransformUtil.FindComponent<MultiLangHelper>(btnCollect.transform, "txt");
                    cvtCollect.Code = "collect";
                    cvtCollect.Refresh();
                    btnCollect.RectTransform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
                    btnCollect.OnClicked = OnClickedCollect;
                }
            }).SetTarget(transform);
        }).SetTarget(transform);
    }

    /// <summary>
    /// Fills one wheel slot's icon and label. An id missing from GiftPopup.IconMap hides the icon;
    /// the infinite-life entry gets an overlay image and an hours label instead of a count.
    /// </summary>
    private void SetReward(RectTransform reward, string itemid, long ea)
    {
        Image icon = TransformUtil.FindComponent<Image>(reward, "icon");
        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(reward, "txt");
        ImageText cvt = TransformUtil.FindComponent<ImageText>(reward, "count");

        if (itemid == "infinitylife")
        {
            icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            Image iv = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", icon.transform);
            iv.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_infinity_big");
            iv.SetNativeSize();
            iv.rectTransform.anchoredPosition = new Vector2(0, -3);
            txt.gameObject.SetActive(true);
            cvt.gameObject.SetActive(false);

            txt.OnStarted(delegate {
                // Seconds are converted to hours and rounded down to one decimal. 3600 shows 1 and
                // 5400 shows 1.5, and the result replaces "$$" in the "#hh" text.
                float a = Mathf.Floor(ea / 3600f * 10) / 10;
                txt.Text.text = MultiLang.Get("#hh").Replace("$$", a.ToString());
            });
        }
        else
        {
            txt.gameObject.SetActive(false);
            // The count is switched on only for amounts above 1, so single items show just the
            // icon unless the template already had the count active.
            if(ea > 1)
                cvt.gameObject.SetActive(true);

            if (GiftPopup.IconMap.ContainsKey(itemid))
            {
                icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            }
            else
            {
                icon.gameObject.SetActive(false);
            }
            // Coins go through CurrentNumber, while other items get an "x" prefix.
            if (itemid != "coin")
            {
                cvt.Text = "x" + ea;
            }
            else
            {
                cvt.CurrentNumber = ea;
            }
        }
        if(icon.gameObject.activeSelf)
            icon.SetNativeSize();
    }

    /// <summary>
    /// Fills the result panel. It differs from SetReward in always activating the count, even for
    /// amounts of 1.
    /// </summary>
    private void SetGotReward(RectTransform reward, string itemid, long ea)
    {
        Image icon = TransformUtil.FindComponent<Image>(reward, "icon");
        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(reward, "txt");
        ImageText cvt = TransformUtil.FindComponent<ImageText>(reward, "count");

        if (itemid == "infinitylife")
        {
            icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            Image iv = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", icon.transform);
            iv.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_infinity_big");
            iv.SetNativeSize();
            iv.rectTransform.anchoredPosition = new Vector2(0, -3);
            txt.gameObject.SetActive(true);
            cvt.gameObject.SetActive(false);
            txt.OnStarted(delegate {
                float a = Mathf.Floor(ea / 3600f * 10) / 10;
                txt.Text.text = MultiLang.Get("#hh").Replace("$$", a.ToString());
            });
        }
        else
        {
            txt.gameObject.SetActive(false);
            cvt.gameObject.SetActive(true);
            if (GiftPopup.IconMap.ContainsKey(itemid))
            {
                icon.sprite = Common.Instance.LoadResource<Sprite>(GiftPopup.IconMap[itemid].sprite);
            }
            else
            {
                icon.gameObject.SetActive(false);
            }
            // Every non-infinite item, coins included, is shown as "x" plus the amount here.
            cvt.Text = "x" + ea;
        }

        if (icon.gameObject.activeSelf)
            icon.SetNativeSize();
    }
}
