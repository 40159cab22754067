/*
 * Shows the pre-level popup for a chosen level and, from its play button, starts that level. Load
 * returns either this popup or, for levels past the client's cap, an update prompt or a
 * coming-soon error. SetLevel stores the level and defers all view setup until Started has found
 * the play, gift and goal-icon objects. Play checks lives and progress, records the chosen
 * boosters, closes the popup and calls StartLevel, whose callback reloads the game scene or moves
 * to it. The static StartLevel methods count down pending events, so the caller's callback runs
 * only after every awaited step has reported back.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class StartGamePopup : BasePopup
{
    /// <summary>
    /// Level shown by this popup; set in SetLevel and read by Play and OnTransitionCompleted.
    /// </summary>
    protected int _level;
    protected ButtonHelper _btnPlay;
    protected ButtonHelper _btnGift;
    private bool _retry;

    /// <summary>
    /// Hidden template for goal icons; SetLevel destroys every other child of missionbg and then
    /// clones this template into it.
    /// </summary>
    private GoalIcon _firstGoalIcon;

    /// <summary>
    /// Set to true only in Play, just before the popup closes, so code watching the close can tell
    /// a started game from a dismissal.
    /// </summary>
    public bool GameStarted;

    /// <summary>
    /// Guards Play against a second start; Play clears it, and Started and OnReuse set it back to
    /// true.
    /// </summary>
    private bool _playable;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _btnPlay = null;
    }

    protected override void Started()
    {
        base.Started();

        _playable = true;
        GameStarted = false;

        _btnPlay = TransformUtil.FindComponent<ButtonHelper>(transform, "btnPlay");
        // The same SetAutoDisable call is repeated in OnReuse and in Play's no-life branch, so the
        // play button returns to this setup each time.
        _btnPlay.SetAutoDisable(1, true);
        _btnPlay.OnClicked = OnClickedPlay;

        _firstGoalIcon = TransformUtil.FindComponent<GoalIcon>(transform, "missionbg/goalIcon");
        _firstGoalIcon.gameObject.SetActive(false);
        _btnGift = TransformUtil.FindComponent<ButtonHelper>(transform, "gift");
        _btnGift.OnClicked = OnClickedGift;
    }

    public override void OnReleased()
    {
        // Removes every event listener registered for this popup before the base release runs.
        EventManager.RemoveListeners(this);

        base.OnReleased();
    }

    public override void OnReuse()
    {
        base.OnReuse();
        // Resetting the one-shot flag lets OnTransitionCompleted run its booster-unlock check
        // again for the reused popup.
        transicationcompleted = false;
        _playable = true;
        GameStarted = false;
        OnStarted(delegate
        {
            _btnPlay.SetAutoDisable(1, true);
            TransformUtil.FindComponent<BoostersUI>(transform, "boostersUI").ResetUI();
        });
    }

    public static BasePopup Load(int level, bool retry)
    {
        // Any StartGamePopup that is already open is closed first, so only one is ever shown.
        PopupManager.Instance.ClosePopup(typeof(StartGamePopup));

        // The level-cap check applies to normal mode only. A player past ClientInfo.MaxLevel is
        // sent to the store if the server reports a higher max level and an update is available,
        // once per server version. Otherwise they get a "coming soon" error in place of the start popup.
        if (Session.Instance.levelMode == Session.LevelMode.Normal && level > ClientInfo.MaxLevel)
        {
            // 상위 버전이 있는지 체크
            int serverLevel = SaveHelper.Instance.GetInt("serverMaxLV");
            if (ClientInfo.IsUpdatesAvailable() && ClientInfo.MaxLevel < serverLevel && SaveHelper.Instance.GetString("lastAppConfirmVer") != ClientInfo.LatestVersion)
            {
                ConfirmPopup newAppAlert = AppVerConfirmPopup.Load();
                newAppAlert.OnClosed = delegate
                {
                    if (newAppAlert.Confirmed)
                    {
                        Platform.OpenAppstore();
                    }
                };
                return newAppAlert;
            }
            else
            {
                ErrorPopup error = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
                error.Init(MultiLang.Get("comingsoon"), MultiLang.Get("comingsoon_desc"), "ui/cha/img_newlevel", 0.9f);
                return error;
            }
        }

        // Past the cap check, the popup is loaded and handed the level; its setup waits inside
        // SetLevel.
        StartGamePopup startGamePopup = PopupManager.Instance.LoadPopup<StartGamePopup>("startgame");
        startGamePopup.SetLevel(level, retry);
        return startGamePopup;
    }

    public void SetLevel(int level, bool retry)
    {
        _level = level;
        _retry = retry;
        // Setup is deferred through OnStarted because it needs the objects that Started looks up;
        // the lambda reads the level and retry arguments directly.
        OnStarted(delegate
        {
            UserInfo.Instance.UpdateTime();

            // This second cap check applies in every level mode, and a level without a config
            // closes the popup the same way.
            if (level > ClientInfo.MaxLevel)
            {
                Close();
                return;
            }

            Config.Level conf = Session.Instance.GetLevelConfig(_level, Session.Instance.levelMode);
            if (conf == null)
            {
                Close();
                return;
            }

            BoostersUI boostersUI = TransformUtil.FindComponent<BoostersUI>(transform, "boostersUI");
            boostersUI.InitButtons(_level);
            MultiLangHelper txtPlay = TransformUtil.FindComponent<MultiLangHelper>(transform, "btnPlay/txtPlay");
            txtPlay.OnStarted(delegate
            {
                txtPlay.Code = retry ? "retry" : "play";
                txtPlay.Refresh();
            });

            MultiLangHelper txtLevel;
            // Hard levels use their own title board and close button; _btnClose is reassigned, so
            // later code always uses the button of the active layout.
            if (conf.HardLevel)
            {
                txtLevel = TransformUtil.FindComponent<MultiLangHelper>(transform, "hard/titleBoard/txtLevel");
                _btnClose = TransformUtil.FindComponent<CloseButton>(transform, "hard/btnClose");
            }
            else
            {
                txtLevel = TransformUtil.FindComponent<MultiLangHelper>(transform, "normal/titleBoard/txtLevel");
                _btnClose = TransformUtil.FindComponent<CloseButton>(transform, "normal/btnClose");
            }
            _btnClose.SetAutoDisable(1, true);

            // On level 6, before boosters are unlocked, both buttons stay disabled until
            // OnTransitionCompleted plays the unlock and waits 1.9 seconds.
            if (_level == 6 && !SaveHelper.Instance.GetBool("unlock_boosters"))
            {
                _btnPlay.interactable = false;
                _btnClose.interactable = false;
            }
            else
            {
                _btnPlay.interactable = true;
                _btnClose.interactable = true;
            }

            txtLevel.OnStarted(delegate
            {
                // The "$$" placeholder in the localized "level#" text is replaced with the level
                // number.
                txtLevel.Text.text = MultiLang.Get("level#").Replace("$$", level.ToString());
            });

            _btnClose.OnClicked = OnClickedClose;

            transform.Find("normal").gameObject.SetActive(!conf.HardLevel);
            transform.Find("hard").gameObject.SetActive(conf.HardLevel);

            Config.Goal goal = conf.goal;
            Transform missionbg = transform.Find("missionbg");
            // Walking backwards keeps child indexes valid while destroying; every child except the
            // template is removed, then one fresh clone receives the goal icons.
            for (int i = missionbg.childCount - 1; i >= 0; --i)
            {
                if (missionbg.GetChild(i).GetComponent<GoalIcon>() != _firstGoalIcon)
                    TransformUtil.Destroy(missionbg.GetChild(i));
            }
            GoalIcon goalIcon = Instantiate(_firstGoalIcon, missionbg);
            goalIcon.gameObject.SetActive(true);
            GoalIcon.SetIcons(goal, goalIcon, 30, false);

            // Time since the gift button last appeared, in the units of Util.NowUnixTimeStamp,
            // read from "dgt" with 0 as the default.
            float elapsedTick = Util.NowUnixTimeStamp() - SaveHelper.Instance.GetInt("dgt", 0);
            float spawnHour = 300;
            // Players with fewer than 1500 coins and no hammer or rocket items get the shorter
            // threshold of 180. For example, if "dgt" holds 1000 and now is 1200, the elapsed time
            // is 200: the gift can show for such a player, but other players need more than 300.
            if (UserInfo.Instance.Coin < 1500 && UserInfo.Instance.GetItemCount("gameitem_hammer") == 0 && UserInfo.Instance.GetItemCount("gameitem_rocket_h") == 0 && UserInfo.Instance.GetItemCount("gameitem_rocket_v") == 0)
            {
                spawnHour = 180;
            }

            bool drum = elapsedTick > spawnHour;
            // The gift button appears only on a retry, after the threshold has passed, and when a
            // video ad is ready. Showing it stores the current time in "dgt", which restarts the
            // wait.
            if (retry && drum && AdManager.IsReadyVideo())
            {
                SaveHelper.Instance.Put("dgt", Util.NowUnixTimeStamp(), true);
                _btnGift.gameObject.SetActive(true);
                _btnGift.transform.DOKill();
                // Starting at +3 degrees and then adding -6 and +6 makes the button rock between
                // +3 and -3 degrees, looping forever. SetTarget lets the DOKill calls on this
                // transform stop it.
                _btnGift.transform.localRotation = Quaternion.Euler(0, 0, 3);

                Sequence sqc = DOTween.Sequence();
                sqc.Append(_btnGift.transform.DOLocalRotate(new Vector3(0, 0, -6), 0.8f, RotateMode.LocalAxisAdd).SetEase(Ease.OutSine));
                sqc.Append(_btnGift.transform.DOLocalRotate(new Vector3(0, 0, 6), 0.8f, RotateMode.LocalAxisAdd).SetEase(Ease.OutSine));
                sqc.SetLoops(-1).SetTarget(_btnGift.transform);
                sqc.Play();

            }
            else
            {
                _btnGift.transform.DOKill();
                _btnGift.gameObject.SetActive(false);
            }
        });
    }
    bool transicationcompleted = false;

    protected override void OnTransitionCompleted()
    {
        base.OnTransitionCompleted();

        if (transicationcompleted)
        {
            return;
        }

        transicationcompleted = true;

        if (_level == 6 && !SaveHelper.Instance.GetBool("unlock_boosters"))
        {
            TransformUtil.FindComponent<BoostersUI>(transform, "boostersUI").UnlockButtons();

            SaveHelper.Instance.Put("unlock_boosters", true, true);

            DOVirtual.DelayedCall(1.9f, delegate
            {
                _btnPlay.interactable = true;
                _btnClose.interactable = true;
            }).SetTarget(transform);
        }
    }

    private void Play()
    {
        if (!_playable)
        {
            return;
        }

        if (UserInfo.Instance.NoLife)
        {
            // With no lives, LifePopup opens and the button's auto-disable setup is repeated;
            // _playable stays true, so the player can press play again later.
            LifePopup.Load();
            _btnPlay.SetAutoDisable(1, true);
            return;
        }

        // A level above the player's current progress is not started; the popup only closes.
        if (_level > UserInfo.Instance.Level)
        {
            Close();
            return;
        }

        _playable = false;

        // 부스터
        Session.Instance.startItems.Clear();
        TransformUtil.FindComponent<BoostersUI>(transform, "boostersUI").CheckStartItems();

        _btnPlay.Animation = false;

        GameStarted = true;

        // The popup closes without a transition before StartLevel shows the loading screen.
        CloseTransition = Transition.None;
        Close();

        // A weekly-tour run is no level of the map: it starts as Session.WeeklyTourLevel.
        StartLevel(Session.IsWeeklyTourMode() ? Session.WeeklyTourLevel : _level, delegate
        {
            // The callback counts the play, marks the level as not cleared, and then either asks
            // the already-loaded game scene to reload or moves to it; ads are allowed only in
            // normal mode.
            Session.Instance.playCount++;
            Session.Instance.clearedLevel = false;

            if (Common.Instance.CurrentName == "game")
            {
                EventManager.TriggerEvent(EventName.Game_RequestReload, null);
            } else
            {
                Common.Instance.MoveScene("Scenes/game");
            }
        }, Session.Instance.levelMode == Session.LevelMode.Normal);
    }

    /// <summary>
    /// 해당 레벨의 로딩을 생략시키고 함수 콜만 넘어감. InField 등, 이미 플레이 중임에도 외부 팝업에서 게임을 강제 시작시키려는 경우 사용하는 것으로 보임.
    /// </summary>
    /// <param name="lv"></param>
    /// <param name="callback"></param>
    public static void StartLevelWithoutLoading(int lv, UnityAction callback)
    {
        // The session level is set at once, before any reply arrives.
        Session.Instance.level = lv;

        // Only the server's StartLevel response is awaited here, so the counter starts at 1 and cb
        // finishes on that response.
        int waitCount = 1;
        UnityAction cb = delegate
        {
            waitCount--;

            if (waitCount == 0)
            {
                // 레벨 시작 true를 클리어하기 전까지 팝업, 기타 시점 등에 의해 카운팅하지 않음.
                if (lv == UserInfo.Instance.Level)
                {
                    UserInfo.Instance.LevelTryCount++;
                }

                // Analytics and the log report are sent after the try count is updated, then the
                // caller's callback runs.
                AnalyticsHelper.Send("level_start", "level_index", lv);
                LOGReporter.StartLevel(lv);
                if (callback != null) callback();
            }
        };
        ReqManager.Instance.StartLevel(delegate (IDictionary response)
        {
            cb();
        });
    }

    /// <summary>
    /// 레벨 로드 시에 레벨 이미지를 화면에 띄우는 로딩 씬 스타일을 사용
    /// </summary>
    /// <param name="lv">로드할 level</param>
    /// <param name="callback">콜백</param>
    /// <param name="allowAd">광고 허용 시 실행 보류 후 광고 코드리스로 진행</param>
    public static void StartLevel(int lv, UnityAction callback,bool allowAd=false)
    {
        Session.Instance.level = lv;

        // Two events must both arrive: the loading screen's completion and the server's StartLevel
        // response. Each calls cb once, and whichever comes second brings waitCount to 0 and runs
        // the shared steps.
        int waitCount = 2;
        UnityAction cb = delegate
        {
            waitCount--;

            if (waitCount == 0)
            {
                // 레벨 시작 true를 클리어하기 전까지 팝업, 기타 시점 등에 의해 카운팅하지 않음.
                if (lv == UserInfo.Instance.Level)
                {
                    UserInfo.Instance.LevelTryCount++;
                }

                // While infinite life is active, the save data is written out at level start.
                if (UserInfo.Instance.InfinityLife > 0)
                {
                    SaveHelper.Instance.Save();
                }
                AnalyticsHelper.Send("level_start", "level_index", lv);
                LOGReporter.StartLevel(lv);
                if (callback != null) callback();
            }
        };

        LoadingUI.Instance.ShowGameLoading(delegate
        {
            cb();
        },allowAd);

        ReqManager.Instance.StartLevel(delegate (IDictionary response)
        {
            EventManager.TriggerEvent(EventName.PauseLobby, true);
            //loding common delegate로 처리하니 이 루틴이 동작 전에 씬체인지 되서 버그. 이쪽에서 수동으로 변경
            cb();
        });
    }

    private void OnClickedPlay(ButtonHelper btn, Vector2 p)
    {
        Play();
    }

    private void OnClickedGift(ButtonHelper btn, Vector2 p)
    {
        // The gift button is hidden before a reward is chosen, so it cannot be used twice.
        _btnGift.RectTransform.DOKill();
        _btnGift.gameObject.SetActive(false);
        
        // With a video ready, DroppedGiftPopup takes over; otherwise a bonus is rolled here.
        if(AdManager.IsReadyVideo())
        {
            DroppedGiftPopup giftpopup = DroppedGiftPopup.Load();
        }else
        {
            GiftInfo info=null;
            // Rolls are tried in order, and each needs one exact value from Util.Random: first one
            // life, then ten times Util.Random(5, 10) coins, then 20 coins. A roll runs only when
            // the earlier ones missed, and if all miss the reward is 10 coins.
            if (Util.Random(0, 20) == 5)
            {
                info = new GiftInfo().Add("life", 1);
                info.title = "BONUS";
                info.desc = MultiLang.Get("got_3lives").Replace("$$", info.gifts["life"].Get().ToString());
            }else if(Util.Random(0,100) == 55)
            {
                info = new GiftInfo().Add("coin", Util.Random(5, 10) * 10);
                info.title = "BONUS";
                info.desc = MultiLang.Get("got_coins").Replace("$$", info.gifts["coin"].Get().ToString());
            }else if(Util.Random(0, 10) == 4)
            {
                info = new GiftInfo().Add("coin", 20);
                info.title = "BONUS";
                info.desc = MultiLang.Get("got_coins").Replace("$$", info.gifts["coin"].Get().ToString());
            }else
            {
                info = new GiftInfo().Add("coin", 10);
                info.title = "BONUS";
                info.desc = MultiLang.Get("got_coins").Replace("$$", info.gifts["coin"].Get().ToString());
            }
    
            GiftPopup popup = GiftPopup.Load(info);
        }
    }
}
