/*
 * Provides a global publish-subscribe hub. Listeners register a callback under an EventName,
 * optionally tagged with a target object, and TriggerEvent calls them in registration order with
 * one object payload. Each registration is a single ListenerInfo held in two indexes: a per-event
 * list used for dispatch and a per-target list used for bulk removal. The removal methods keep
 * both indexes in step by object identity. All static calls go through the one instance stored by
 * the component's constructor, which also drains a lock-guarded queue of actions in Update so that
 * other threads can hand work to the main thread.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;


/// <summary>
/// Keys for the dispatch dictionary below. Members take implicit int values in declaration order,
/// so inserting one in the middle renumbers every member after it; anything that keeps the numeric
/// value rather than the name would then read a different event.
/// </summary>
public enum EventName
{
    ReleaseToReadyLax,
    OuterClick,
    Server_BuyBlockFull,
    Game_PrepareFirstQuadrant,
    Game_PlayFirstQuadrant,
    Game_ClickLockBlock,
    SwitchScene,
    MapSelectOpen,
    GameStarted,
    PowerChange,
    PlayerLevelChange,
    PlayerPowerChange,
    MainLobby_OpenWindow,
    MainLobby_OpenWindowDone,
    StartStageWait,
    StartStage,
    Collect,
    RefreshRankingPage,
    Shop,
    InitMainOpenLevel,
    SwitchTimerActivation,
    Game_TweenEnd,
    ReduceLife,
    AddUnlimitedLives,
    RefillLife,
    AddLife,
    AddCoin,
    AddChest,
    DailySpinTurnLifted,
    Game_SoltelioChance,
    Game_ClearChain,
    ClickSoltelioBuyButton,

    Game_UseItem,
    Game_OnTweenFinish,
    GameRule,
    Game_ProgressGoal,
    Game_ShowRotate,

    PopFront,
    NewsInfo,
    DailySpinSetBg,
    Server_LifeRefreshtTimer,
    SyncInfo,
    CloseOuter,
    Game_UseBuff,
    IncreaseLevel,
    Server_GetStageReward,
    SpinItRemainCountChanged,
    SpinWin,
    SpinDone,
    DailySpinEnd,
    InactiveRejoined,
    SaleTimeOut,
    VipOn,
    GemTarget,
    OnIAPComplete,

    MissionOn,
    Game_LoadFinished,
    GetRemoveAdProduct,
    StageEnd,
    MapChanged,
    MapEnded,
    UsingSceneOn,
    TryCompleted,
    BuyStepDone,
    PopUpChestOpen,
    PopUpChestReward,
    MapInfoChange_KeyMove,
    Server_MapInfo,
    Game_ScoreChanged,
    Game_FirstCommand,
    HintItemClick,
    UsingMapOn,
    UseBuff,
    CoinChange,
    TutoHintOn,
    TutoHintEnd,
    StageInfoUpdated,
    SetAlertEvent,
    MagicPackageClick,
    IAPIOSRestore,
    Magic_Create,
    Magic_Explosion,
    Magic_ExplosionAll,
    Magic_EffectHit,
    Magic_CountChange,
    Magic_CameraEvent,
    Hide_Magic_UI,
    Game_Shuffle,
    Server_ExchangeEnd,
    OnIAPRestoreComplete,
    RefreshRankingInfo,
    Server_JoinEnd,
    OnIAPComplete_List,
    DailySpinInfoOn,
    DailySpinAgain,
    Server_ChestOpen,
    UIStoreSelect,
    Game_RefreshResource,
    OnGiftMagicItemComplete,



    MasterPassOn,
    StageState,
    Casino,
    CasinoClose,
    CasinoNewgem,
    CasinoCancel,
    CasinoBet,
    CasinoDouble,
    MissionGetLifeBuy,
    MissionGetLife,
    CasinoDone,
    Game_AfterAnim,
    RewardBoxUI_NewDay,

    Game_Complete,
    GameSceneOn,
    Server_GiftChest,
    Tuto_TriggerAlert,
    CamManager_StartSet,
    StickerPawRun,
    BackButton,
    OpenResultPage,
    OpenPointResultPage,
    DailyMissionTryOn,

    TotalMissionSpinOn,
    EventStartPointSet,
    BGMOn,
    First_SpinOn,
    EventAddScarlet,
    EventMissionAddScarlet,
    Event_ObtainMaxScore,

    ShowShopWindow,
    Server_GetResourceChestReward,
    ResourceBuyEnd,
    ResourceBuyCoinEnd,
    Server_CoinBuyEnd,
    GiftPackageBuyStarted,
    GiftPackageBuyEnd,
    Server_PiggyBankBuyEnd,
    Server_MissionRecive,
    MissionExit,
    Server_UseItem,
    Game_BlockClear,
    ExchangeAllowedOn,
    DailyJsonDownload,
    DailyJsonDonwloadDone,

    PreGoTutoPart,
    NextGoTutoPart,
    FinishJsonTutoPart,
    CanvasBgReady,
    Game_TutoBeginNormalStage,
    Game_TutoBeginRabbitStage,
    Game_TutoBeginPopcornStage,
    Server_BuyTutoHelp,
    BasicReward,
    TalkStudy,
    BonusStageInfoOn,
    BonusStagePreparing,
    BonusStageStart,
    BonusStageNextStep,
    Game_BonusShoot,
    Game_BonusBlockClear,
    Game_BonusSpawn,

    VipRefillEnd,
    DailyMissionNextDayReady,
    DailyMissionRewardNow,
    DailyMissionRewaredStart,
    SelectDailyMissionDone,
    SelectDailySuccessMissionDone,
    DailyMissionCompleteStart,
    RefreshMissionUI,
    FriendInfoDone,
    MissionBubble,
    DailyMisisonClick,
    CasinoOuter,
    FriendMissionJsonDownload,
    FriendMissionJsonDonwloadDone,
    ShowFriendMissionUI,
    ShowDailyGaugeOn,
    Game_GetSSR_UI,
    MissionInfoBanner,
    Game_DonateSpawn,
    Game_PopDonate,
    Game_DonateEnd,
    ServerGetHasToGive,
    ServerReciveStage,
    ShowNormalChance,
    ClickNext,
    Server_BuyNeedHelp,
    UpdateFriendMission,
    OfficeRewardPopUp,
    OfficeRewardChestPopUp,
    ServerGetTutoRewardDone,
    CompleteFriendPopUp,
    AllComplete,


    AllSequenceClear,

    DebugMod,
    ScrollChange,
    CampMapInfoAfterEvent,
    GiveChange,
    CampMapDone,
    TutoJsonDonwloadDone,
    NoHeartOn,
    ServerGetEventReward,
    RefreshEvent,
    ShowFurnishingInfoWindow,
    Server_GetEventScore,
    Server_EventScore,
    Server_ClearEventScore,
    InputFieldChange,
    OneMallRoomInfo,
    ServerGetFurnishingItemList,
    ServerGetEventRankingRewardDone,
    DiamondChange,
    ServerTransferStart,

    Tuto_MakeBlocks,

    CampPageOuter,
    Saturn_NftCheck,
    Saturn_NftCheckEnd,
    OpenCampDonation,
    ServerRecvFurnishingModifyers,
    Server_ExchangeAvailables,
    Server_GetEventScoreReward,
    UpdateCampEventInfo,
    OpenCampEventPage,
    Server_SetAccount,
    ServerTransferEnded,
    Saturn_IntroNewCat,
    CampEventRewardOuter,
    LightOn,
    CampOuter,
    OpenAccountPage,

    CommissionClose,
    NFTCardChanged,
    FriendInfo_Done,
    ObjectOuter,
    NFTDone,
    ShowObject,
    InfoReady,
    OpenCampExchange,
    AccountWindowClose,
    TouchEnd,
    NFTInitDone,
    ShowUpgradLock,
    ShowUpgradeBtn,
    CloseFurnishPage,
    TransferClose,
    OpenTransferTab,
    ObjectStatChanged,
    SetFloorMainText,
    OpenSetFloorPage,
    OpenExchangePage,
    OpenDonationPage,
    OpenExchangeGuidePage,
    ExchangeWindowClose,
    Server_ServerCampaignJsonChanged,


    OpenLifeChargeWindowDone,
    Game_PopObject,
    Game_FindBomb,
    Game_Shooting,
    MissionEssential_JsonDonwloaded,
    Server_AdServerReward,
    Game_Shoot_P,
    HideDailyUI,
    Data_CurUseBoardCreated,
    MenuOpen,
    SkyMenuOn,
    SkyMenuOn2,
    SkyMenuClick,
    SkyLine,
    PageOuterStart,
    AddScore,
    CloseWindow,
    TryLock,
    TryUpgrade,
    Server_SkyShop,
    Server_ItemUpgrade,
    
    NftNewObjectCheck,
    NftNewObjectCheckEnd,
    NftObjectRefresh,
    NftDonationDone,
    SkyMenuAgainOn,
    OpenSkyLineWindow,
    Server_NoticeLifeCharger,
    Server_Piggy,

    // Raised and listened to by this game's own code.
    ChangedLang,
    ChangedMessages,
    ChangedPaidUser,
    ChangedUserInfo,
    FB_AuthChanged,
    PauseLobby,
    RemovedLimitedTimeOffer,
    ShowedTutorial,
    HidedTutorial,
    Game_AddedBlock,
    Game_AppliedMovesBlock,
    Game_BoughtMoves,
    Game_ChangeMoves,
    Game_ChangedAllowGesture,
    Game_ChangedReward,
    Game_ClearWeeklyTourPage,
    Game_CompletedSoltelioGoal,
    Game_EndGame,
    Game_EndGetReward,
    Game_EndWeeklyTourPageBonus,
    Game_EndedMoveBonus,
    Game_EndedReview,
    Game_ForcedEndGame,
    Game_GetScore,
    Game_LoadedGame,
    Game_MovingPage,
    Game_Pause,
    Game_RemovedBlock,
    Game_RemovedMovesBlock,
    Game_RemovedSoltelioBall,
    Game_RequestQuit,
    Game_RequestReload,
    Game_Resume,
    Game_StartGetReward,
    Game_StartPage,
    Game_SwapBlock,
    Game_Tutorial1_1,
    Game_UsedBomb,
}



public partial class EventManager : MonoBehaviour
{
    /// <summary>
    /// Maps each event name to its listeners in registration order; a list, once created, is kept
    /// even when emptied.
    /// </summary>
    private Dictionary<EventName, List<ListenerInfo>> eventDictionary;
    /// <summary>
    /// Holds the very same ListenerInfo objects as the dispatch lists, grouped by target across
    /// every event that target subscribed to; only registrations with a non-null target appear
    /// here.
    /// </summary>
    private Dictionary<object, List<ListenerInfo>> eventDictionary2;


    // 이벤트 매니저가 붙여진 오브젝트가 비활성 상태여도 사용가능
    static EventManager eventManager;
    /// <summary>
    /// Null until an EventManager component is constructed; IsExistsListener, AddListener and
    /// TriggerEvent dereference it without a check, while the Remove methods return early.
    /// </summary>
    public static EventManager Instance { get { return eventManager; } }

    /// <summary>
    /// Setting the instance in the constructor rather than in Awake makes it available as soon as
    /// Unity builds the component. If more than one is constructed, the last one wins, and
    /// listeners added to an earlier one are no longer reached.
    /// </summary>
    EventManager()
    {
        eventManager = this;

        Init();
    }

    /// <summary>
    /// The null guard means a repeated call keeps existing registrations.
    /// </summary>
    private void Init()
    {
        if (eventDictionary == null)
        {
            eventDictionary = new Dictionary<EventName, List<ListenerInfo>>();
            eventDictionary2 = new Dictionary<object, List<ListenerInfo>>();
        }
    }

    /// <summary>
    /// Compares targets by reference equality on object; a null target matches listeners that were
    /// added without one.
    /// </summary>
    public static bool IsExistsListener(EventName eventName, object target)
    {
        List<ListenerInfo> listeratt = null;
        if (Instance.eventDictionary.TryGetValue(eventName, out listeratt))
        {
            for (int n = 0; n < listeratt.Count; n++)
            {
                if (listeratt[n].target == target)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Duplicates are not checked: adding the same delegate twice gives two entries, and it then
    /// runs twice per trigger. The same ListenerInfo object goes into both indexes, which later
    /// lets RemoveListeners find it in the dispatch list by reference.
    /// </summary>
    public static void AddListener(EventName eventName, Listener listener, object target = null)
    {
        ListenerInfo listenerItem = new ListenerInfo
        {
            target = target,
            name = eventName,
            listener = listener
        };

        List<ListenerInfo> list = null;
        if (Instance.eventDictionary.TryGetValue(eventName, out list))
        {
            list.Add(listenerItem);
        }
        else
        {
            list = new List<ListenerInfo>();
            list.Add(listenerItem);
            Instance.eventDictionary.Add(eventName, list);
        }

        // Counts event names that have a list, not individual listeners; since lists are never
        // removed, this value only grows.
        Instance.TotalListener = Instance.eventDictionary.Count;

        // Listeners without a target stay out of the per-target index, so only RemoveListener can
        // take them off again.
        if (target == null)
            return;

        // 히스토리 리스너 
        List<ListenerInfo> list2 = null;
        if (Instance.eventDictionary2.TryGetValue(target, out list2))
        {
            list2.Add(listenerItem);
        }
        else
        {
            list2 = new List<ListenerInfo>();
            list2.Add(listenerItem);
            Instance.eventDictionary2.Add(target, list2);
        }
    }

    /// <summary>
    /// Matches by delegate equality alone, so every entry for this event using the same method on
    /// the same instance is removed, whatever target it was registered with.
    /// </summary>
    public static void RemoveListener(EventName eventName, Listener listener, object target = null)
    {
        if (eventManager == null)
            return;

        List<ListenerInfo> list = null;
        if (Instance.eventDictionary.TryGetValue(eventName, out list))
        {
            // Walks backwards so that RemoveAt never shifts an unvisited entry into the current
            // index.
            for (int i = list.Count - 1; i >= 0; --i)
            {
                if (list[i].listener == listener)
                {
                    list.RemoveAt(i);
                }
            }
        }
        Instance.TotalListener = Instance.eventDictionary.Count;

        if (target == null)
            return;

        // 히스토리 리스너 
        List<ListenerInfo> list2 = null;
        // The target's list spans all of its events and this pass checks only the delegate, so
        // matching entries for other event names are dropped here while their dispatch lists keep
        // them.
        if (Instance.eventDictionary2.TryGetValue(target, out list2))
        {
            for (int i = list2.Count - 1; i >= 0; --i)
            {
                if (list2[i].listener == listener)
                {
                    list2.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Finds this target's registrations for one event through the per-target list and deletes each
    /// one by reference from the dispatch list. If the event never had a list, it returns before
    /// touching the target's index. A null target makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static void RemoveListeners(EventName eventName, object target)
    {
        if (eventManager == null)
            return;

        List<ListenerInfo> list = null;
        Instance.eventDictionary.TryGetValue(eventName, out list);
        if (list == null)
            return;

        List<ListenerInfo> list2 = null;
        if (Instance.eventDictionary2.TryGetValue(target, out list2))
        {
            for (int i = list2.Count - 1; i >= 0; --i)
            {
                if (list2[i].name == eventName)
                {
                    list.Remove(list2[i]);
                    list2.RemoveAt(i);
                }
            }
        }
        Instance.TotalListener = Instance.eventDictionary.Count;
    }

    /// <summary>
    /// Unsubscribes the target from every event and drops its key. Example: a target registered for
    /// ReduceLife and AddCoin loses both entries, while other targets' entries for those events
    /// stay. Registrations made without a target are untouched.
    /// </summary>
    public static void RemoveListeners(object target)
    {
        if (eventManager == null)
            return;

        List<ListenerInfo> list = null;
        if (Instance.eventDictionary2.TryGetValue(target, out list))
        {
            foreach (ListenerInfo item in list)
            {
                List<ListenerInfo> list2 = null;
                if (Instance.eventDictionary.TryGetValue(item.name, out list2))
                {
                    list2.Remove(item);
                }
            }
            list.Clear();
            Instance.eventDictionary2.Remove(target);
        }
        Instance.TotalListener = Instance.eventDictionary.Count;
    }

    /// <summary>
    /// Every listener receives the same param object. An exception thrown by a listener leaves this
    /// method, and the remaining listeners don't run.
    /// </summary>
    public static void TriggerEvent(EventName eventName, object param = null)
    {
        List<ListenerInfo> list = null;
        if (Instance.eventDictionary.TryGetValue(eventName, out list))
        {
            // Reads list.Count each pass, so a listener added during dispatch also runs in this
            // trigger; after a removal during dispatch the index steps back to the next listener.
            for (int i = 0; i < list.Count; ++i)
            {
                ListenerInfo info = list[i];
                MonoBehaviour mono = info.target as MonoBehaviour;
                // Skips only targets that are MonoBehaviours whose own GameObject is inactive.
                // activeSelf ignores parents, so an active child under an inactive parent still
                // runs. Non-MonoBehaviour targets, null targets and destroyed components, which
                // Unity's == reports as null, all pass.
                if (mono == null || mono.gameObject.activeSelf)
                {
                    info.listener.Invoke(param);
                    // Example: the list is [A, B, C] and A removes itself; the list becomes [B,
                    // C], list[0] is B rather than A, so i drops to -1 and the loop's ++i visits B
                    // at index 0.
                    if (i < list.Count && list[i] != info)
                        --i;
                }
                else
                {
                    Util.Log("skip", mono.name, eventName);
                }
            }
        }
    }

    #region Main thread

    /// <summary>
    /// Filled from any thread under _lockObj and emptied by Update on the main thread.
    /// </summary>
    List<UnityAction> _mainThreadActions = new List<UnityAction>();
    Object _lockObj = new Object();

    /// <summary>
    /// Queues the action for this component's next Update; it is not run immediately even when
    /// called on the main thread.
    /// </summary>
    public void CallMainThread(UnityAction action)
    {
        Debug.Log("add main thread callback");
        lock (_lockObj)
        {
            _mainThreadActions.Add(action);
        }
    }

    /// <summary>
    /// Runs only while this component is enabled and its GameObject is active, so queued actions
    /// wait while it is inactive, unlike the static event methods.
    /// </summary>
    void Update()
    {
        UnityAction[] actions = null;
        lock (_lockObj)
        {
            if (_mainThreadActions.Count > 0)
            {
                // Copying and clearing under the lock, then running the copy after the lock is
                // released, keeps the lock free while actions run. An action that queues another
                // one has it run on a later frame.
                actions = _mainThreadActions.ToArray();
                _mainThreadActions.Clear();
                Debug.Log("main thread callback count:" + actions.Length);
            }
        }

        if (actions != null)
        {
            Debug.Log("call main thread callback" + actions.Length);
            for (int n = 0; n < actions.Length; n++)
            {
                actions[n]();
            }
        }
    }

    #endregion Main thread
}


public partial class EventManager
{
    #region DEBUG - Listener Info
    /// <summary>
    /// Number of event names that have a listener list; set by the add and remove methods.
    /// </summary>
    public int TotalListener;

    /// <summary>
    /// Each listener gets the trigger's single payload as object and casts it itself; it is null
    /// when the event was raised without one.
    /// </summary>
    public delegate void Listener(object o);


    /// <summary>
    /// Declared as a class so that List.Remove finds the exact registration shared by both indexes;
    /// two registrations with identical fields are still distinct.
    /// </summary>
    class ListenerInfo
    {
        public object target;
        public EventName name;
        public Listener listener;
    }

    #endregion DEBUG
}

/// <summary>
/// SaleGameItems and GameItems list the same six items in the same order, so index n of one is the
/// sale id of index n of the other. GiftItems holds those six plus Life, Coin and UnlimitedLives.
/// </summary>
public class ItemID
{
    public const string Life = "life";
    public const string UnlimitedLives = "infinitylife";
    public const string Coin = "coin";

    public const string GameItem_RocketH = "gameitem_rocket_h";
    public const string GameItem_RocketV = "gameitem_rocket_v";
    public const string GameItem_Hammer = "gameitem_hammer";

    public const string StartItem_Rocket = "startitem_rocket";
    public const string StartItem_Bomb = "startitem_bomb";
    public const string StartItem_Raygun = "startitem_raygun";

    public const string PlayOn = "playon";

    public const string Moves2 = "moves2";
    public const string Moves5 = "moves5";

    public const string Life5 = "life5";
    public const string Life3 = "life3";

    public const string UnlimitedLives7DaysOff70 = "infinitylife7_off70";

    public const string GameItem_RocketH9Off30 = "gameitem_rocket_h9_off30";
    public const string GameItem_RocketV9Off30 = "gameitem_rocket_v9_off30";
    public const string GameItem_Hammer9Off30 = "gameitem_hammer9_off30";

    public const string StartItem_Rocket9Off30 = "startitem_rocket9_off30";
    public const string StartItem_Bomb9Off30 = "startitem_bomb9_off30";
    public const string StartItem_Raygun9Off30 = "startitem_raygun9_off30";

    public static string[] SaleGameItems = {
        GameItem_RocketH9Off30,
        GameItem_RocketV9Off30,
        GameItem_Hammer9Off30,

        StartItem_Rocket9Off30,
        StartItem_Bomb9Off30,
        StartItem_Raygun9Off30,
    };

    public static string[] GameItems = {
        GameItem_RocketH,
        GameItem_RocketV,
        GameItem_Hammer,

        StartItem_Rocket,
        StartItem_Bomb,
        StartItem_Raygun,
    };

    public static string[] GiftItems = {
        GameItem_RocketH,
        GameItem_RocketV,
        GameItem_Hammer,

        StartItem_Rocket,
        StartItem_Bomb,
        StartItem_Raygun,
        Life,
        Coin,
        UnlimitedLives
    };
}

public struct Game_SoltelioChance
{
    public Vector3 position;
    public Config.GenItem item;
    public bool chance;
    public Game_SoltelioChance(Vector3 p, Config.GenItem b, bool c)
    {
        position = p;
        item = b;
        chance = c;
    }
}

public struct Game_UseItem
{
    public Block block;
    public string item;
    public Game_UseItem(Block b, string i)
    {
        block = b;
        item = i;
    }
}

/// <summary>
/// The two-argument constructor leaves block null, so handlers must allow for progress reported
/// without a block.
/// </summary>
public struct Game_ProgressGoal
{
    public string goalId;
    public int added;
    public Block block;
    public Game_ProgressGoal(string g, int a)
    {
        goalId = g;
        added = a;
        block = null;
    }
    public Game_ProgressGoal(string g, int a, Block b)
    {
        goalId = g;
        added = a;
        block = b;
    }
}
