/*
 * Persistent singleton that starts the game and holds shared helpers for scenes, resources,
 * downloads, file reads and banner layout. InitStatic does one-time setup: it prepares the data
 * folders, loads user data, trims the episode background cache and collects font character maps.
 * It also starts the Firebase check, then runs InitPermanent and recomputes the safe area. Scene
 * navigation keeps a stack of scene paths plus a count of loads that have not yet reached
 * activeSceneChanged. Async loads, image downloads and file reads run as coroutines on the
 * instance. Concurrent requests for the same resource path or image URL share one load, and every
 * waiting callback gets the result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Events;
using System.IO;
using System;
using System.Text;
using UnityEngine.SceneManagement;
using DG.Tweening;
using UnityEngine.Advertisements;
using Firebase.Analytics;
using Firebase;
using Config;
using Object = UnityEngine.Object;

public class Common : MonoBehaviourEx
{
    public const string SoltelioFBID = "soltelio";
    /// <summary>
    /// Appended to the JSON body before hashing in ValidateJson; HashKey is the default key there.
    /// </summary>
    public const string HashKey = "HASH_KEY_PLACEHOLDER";
    public const string HashKey2 = "HASH_KEY2_PLACEHOLDER";
    public const string HashKey3 = "HASH_KEY3_PLACEHOLDER";
    public const string GameScene = "Scenes/game";
    public const string LobbyScene = "Scenes/lobby";
    public const string GameSceneName = "game";
    private const int MaxLoading = -1;
    public static string Where;
    /// <summary>
    /// Both paths stay empty until the first InitStatic sets them under
    /// Application.persistentDataPath.
    /// </summary>
    public static string TmpPath = string.Empty;
    public static string LevelPath = string.Empty;
    /// <summary>
    /// Set by the first Awake; any later copy destroys its own GameObject.
    /// </summary>
    private static Common _instance;
    public static Common Instance
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// Scene paths in navigation order; Awake seeds the bottom with the title scene, and the top is
    /// the most recently requested scene.
    /// </summary>
    private Stack<string> _scenes = new Stack<string>();
    public bool ChangingScene
    {
        get
        {
            // True while at least one LoadSceneAsync started here has not yet been matched by an
            // activeSceneChanged event.
            return _sceneChangingCount > 0;
        }
    }
    private int _sceneChangingCount = 0;

    public Material GrayscaleMaterial;

    public static float BannerHeight = 0f;
    public static bool ShowedBanner = false;
    public static bool ShowedNativeBanner = false;
    /// <summary>
    /// Raw field; SafeArea hands out a copy, and CheckSafeArea and Started are the writers shown
    /// here.
    /// </summary>
    public static Rect _safeArea;
    public static Rect SafeArea
    {
        get
        {
            return new Rect(_safeArea);
        }
    }

    /// <summary>
    /// True when Util.IsClose finds the safe area's height different from the screen's, for example
    /// because of insets or the banner subtraction in CheckSafeArea.
    /// </summary>
    public static bool IsOnSafeArea()
    {
        return !Util.IsClose(SafeArea.height, Screen.height);
    }

    /// <summary>
    /// Checks whether the safe area's top edge (y + height) sits more than 0.1 below the screen top
    /// even after adding BannerHeight. Example: screen height 2000, y 100, height 1800 and
    /// BannerHeight 0 give a top of 1900, 100 short, so the result is true.
    /// </summary>
    public static bool IsOnSafeTop()
    {
        return Mathf.Abs(SafeArea.y + SafeArea.height + BannerHeight - Screen.height) > 0.1f &&
            !Util.IsClose(SafeArea.y + SafeArea.height, Screen.height);
    }

    /// <summary>
    /// Subscribed in Awake; each activation cancels one increment made by PushScene or PopScene.
    /// </summary>
    private void OnSceneChanged(UnityEngine.SceneManagement.Scene from, UnityEngine.SceneManagement.Scene to)
    {
        _sceneChangingCount--;
    }

    /// <summary>
    /// Skips any pool whose Instance is null, so this can run before some pools exist.
    /// </summary>
    public static void ClearPools()
    {
        if (BlockPool.Instance != null)
        {
            BlockPool.Instance.ClearUsedAll();
        }
        if (EffectPool.Instance != null)
        {
            EffectPool.Instance.ClearUsedAll();
        }
        if (UIEffectPool.Instance != null)
        {
            UIEffectPool.Instance.ClearUsedAll();
        }
        if (PopupPool.Instance != null)
        {
            PopupPool.Instance.ClearUsedAll();
        }
    }

    /// <summary>
    /// Written by the Firebase dependency-check continuation started in InitStatic.
    /// </summary>
    private static Firebase.DependencyStatus dependencyStatus = Firebase.DependencyStatus.UnavailableOther;
    private static bool _initedPermanent = false;
    public static bool Inited
    {
        get
        {
            return _inited;
        }
    }
    private static bool _inited = false;
    private static long _n1 = 0L;
    private static long _n2 = 0L;

    /// <summary>
    /// Maps each font path to the characters listed in its "_map" text asset; sets are filled over
    /// several frames, so lookups can see partial sets while the coroutine runs.
    /// </summary>
    public static Dictionary<string, HashSet<char>> CharMap = new Dictionary<string, HashSet<char>>();
    /// <summary>
    /// Phase one loads key + "_map" for each key, one per frame, and stores null for missing or
    /// empty text so indices stay aligned with keys. Phase two adds the characters to the set for
    /// each key. The count reaches 401 before it passes 400, so the loop yields after every 401
    /// characters. Every key must already be in CharMap, because the indexer throws on a missing
    /// key.
    /// </summary>
    private IEnumerator _CollectCharMap(List<string> keys)
    {
        List<string> mapdata = new List<string>();
        for (int i = 0; i < keys.Count; ++i)
        {
            TextAsset txtAsset = Instance.LoadResource<TextAsset>(keys[i] + "_map");
            if (txtAsset != null && !string.IsNullOrEmpty(txtAsset.text))
            {
                mapdata.Add(txtAsset.text);
            }
            else
            {
                mapdata.Add(null);
            }
            // The text has already been copied into mapdata, so the asset can be unloaded right
            // away.
            Resources.UnloadAsset(txtAsset);
            yield return new WaitForEndOfFrame();
        }

        int count = 0;
        for (int i = 0; i < mapdata.Count; ++i)
        {
            HashSet<char> hashset = CharMap[keys[i]];
            if (mapdata[i] == null)
            {
                continue;
            }
            for (int i2 = mapdata[i].Length - 1; i2 >= 0; --i2)
            {
                hashset.Add(mapdata[i][i2]);
                ++count;
                if (count > 400)
                {
                    count = 0;
                    yield return new WaitForEndOfFrame();
                }
            }
        }
    }

    /// <summary>
    /// The current language's font path comes first so its characters are collected first; IndexOf
    /// drops duplicate paths shared by several languages. Empty sets are created before the
    /// coroutine starts, so CharMap[path] succeeds at once.
    /// </summary>
    private void CollectCharMap()
    {
        var keys = new List<string>();
        keys.Add(MultiLangHelper.Fonts[MultiLang.Current].fontPath);

        foreach (var i in MultiLangHelper.Fonts)
        {
            if (keys.IndexOf(i.Value.fontPath) < 0)
            {
                keys.Add(i.Value.fontPath);
            }
        }

        CharMap.Clear();
        for (int i = 0; i < keys.Count; ++i)
        {
            CharMap.Add(keys[i], new HashSet<char>());
        }

        Instance.StartCoroutine(_CollectCharMap(keys));
    }

    public static void StartDuration()
    {
    }

    public static void EndDuration(string name)
    {
    }

    /// <summary>
    /// Runs its body only once per process; later calls just invoke cb. The named children must
    /// exist under the singleton, because Find returns null and the chained SetActive would then
    /// throw. Meta is loaded before the static inits that follow, and cb is called synchronously at
    /// the end.
    /// </summary>
    public static void InitPermanent(UnityAction cb = null)
    {
        if (_initedPermanent)
        {
            if (cb != null)
            {
                cb.Invoke();
            }
            return;
        }
        _initedPermanent = true;
        Transform tms = Instance.transform;
        tms.Find("overUI").gameObject.SetActive(true);
        tms.Find("tutorial_mask").gameObject.SetActive(true);
        tms.Find("blockPool").gameObject.SetActive(true);
        tms.Find("effectPool").gameObject.SetActive(true);
        tms.Find("uiEffectPool").gameObject.SetActive(true);
        StartDuration();
        Config.Meta.Instance.Load();
        DailyWheelPopup.InitStatic();
        AdManager.InitStatic();
        AchievementID.InitStatic();
        MessageManager.InitStatic();
        Platform.InitStatic();
        EndDuration("Init Permanent");

        if (cb != null)
        {
            cb.Invoke();
        }

    }

    /// <summary>
    /// The block guarded by _inited runs on the first call only, while InitPermanent (when
    /// requested) and CheckSafeArea run on every call. Instance must already be set by Awake.
    /// </summary>
    public static void InitStatic(bool withPermanent = true)
    {
        Debug.Log("Memory Size: " + SystemInfo.systemMemorySize);
        if (!_inited)
        {
            _inited = true;
            StartDuration();

            TmpPath = Path.Combine(Application.persistentDataPath, "tmp");
            LevelPath = Path.Combine(Application.persistentDataPath, "lv");
            if (!Directory.Exists(TmpPath))
            {
                Directory.CreateDirectory(TmpPath);
            }
            if (!Directory.Exists(LevelPath))
            {
                Directory.CreateDirectory(LevelPath);
            }
            // Files left in the tmp folder from an earlier run are deleted at start-up; subfolders
            // are not touched.
            var files = Directory.GetFiles(TmpPath);
            for (int i = 0; i < files.Length; ++i)
            {
                File.Delete(files[i]);
            }

            Session.Reset(false);
            ClientInfo.InitStatic();
            // User data must be loaded before Init, which reads UserInfo.Instance.Level.
            UserInfo.Instance.Load();
            LOGReporter.InitStatic();
            ExternalImage.InitStatic();
            Instance.Init();
            Instance.CollectCharMap();
            
            EndDuration("Common::InitStatic");

            // The Firebase check is asynchronous, so InitStatic returns before analytics is set
            // up. ContinueWith with no scheduler may run the continuation off Unity's main thread.
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
                dependencyStatus = task.Result;
                if (dependencyStatus == Firebase.DependencyStatus.Available)
                {
                    InitializeFirebase();
                }
                else
                {
                    Debug.LogError(
                      "Could not resolve all Firebase dependencies: " + dependencyStatus);
                }
            });
    
        }

        if (withPermanent)
        {
            InitPermanent();
        }

        CheckSafeArea();
    }

    /// <summary>
    /// Walks episodes from the current one down to 3, keeps the cached background of the highest
    /// episode that has one, and removes the cache for every other episode. Example: current
    /// episode 6 with caches for 5 and 4: episode 6 is removed (not found), 5 is kept, and 4 and 3
    /// are removed.
    /// </summary>
    private void Init()
    {
        bool isBGSet = true;
        for (int i = ClientInfo.ToEpisode(UserInfo.Instance.Level); i >= 3; --i)
        {
            if (isBGSet && ExternalImage.IsExists(ClientInfo.ExternalEpisodeBGPath(i)))
            {
                isBGSet = false;
            }
            else
            {
                ExternalImage.RemoveCache(ClientInfo.ExternalEpisodeBGPath(i));
            }
        }
        PreloadNextEpisodeBG();

        GrayscaleMaterial = LoadResource<Material>("shader/grayscale_sprite");
    }

    /// <summary>
    /// Does nothing below level 15. From the current episode upward to MaxEpisode, it counts the
    /// first three episodes above 2 and downloads the background of any that is not cached.
    /// Example: episode 2 is skipped, so episodes 3, 4 and 5 are handled.
    /// </summary>
    public void PreloadNextEpisodeBG()
    {
        if (UserInfo.Instance.Level < 15)
        {
            return;
        }
        int preCount = 3;
        for (int count = 0, i = ClientInfo.ToEpisode(UserInfo.Instance.Level); i <= ClientInfo.MaxEpisode && count < preCount; ++i)
        {
            if (i > 2)
            {
                string url = ClientInfo.ExternalEpisodeBGPath(i);
                if (!ExternalImage.IsExists(url))
                {
                    // Expire time -1 is passed straight to ExternalImage.Cache.
                    PreloadExternalImage(url, -1);
                }
                count++;
            }
        }
    }

    /// <summary>
    /// Clamps Screen.safeArea to the screen size. When a banner is shown, it raises the bottom edge
    /// by the banner height, because y is measured from the bottom of the screen.
    /// </summary>
    public static void CheckSafeArea()
    {
        var old = _safeArea;
        _safeArea = Screen.safeArea;
        if (_safeArea.width > Screen.width)
        {
            _safeArea.width = Screen.width;
        }
        if (_safeArea.height > Screen.height)
        {
            _safeArea.height = Screen.height;
        }

        if (ShowedBanner)
        {
            float bannerSize = AdManager.GetBannerHeight();

            // Adds 100 pixels when the safe area starts at y 0, SDKINT is 25 or more and the
            // width/height ratio is under 0.55. Example: 1080x2340 gives about 0.46, which
            // qualifies.
            if (_safeArea.y == 0 && Platform.SDKINT >= 25 && Screen.width / (float)Screen.height < 0.55f)
            {
                bannerSize += 100;
            }

            Debug.Log("bannerSize: " + bannerSize);
            _safeArea.y += bannerSize;
            _safeArea.height -= bannerSize;
        }

        Debug.Log("safeArea: " + Screen.safeArea.ToString());
        Debug.Log("dpi: " + Screen.dpi);
        // Rect compares by value, so the pooled "album" popup is released only when the computed
        // area really changed.
        if (old != _safeArea)
        {
            PopupPool.Instance.ReleaseAvailable("album");
        }
    }

    public static string ValidateJson(string text, string hashKey = HashKey)
    {
        string hash = null;
        return ValidateJson(text, out hash, hashKey);
    }
    /// <summary>
    /// Expects text as a JSON body, a newline, then a hash line, split at the last "\n". Returns
    /// the body only when Util.Md5(body + hashKey) equals the hash line exactly, and null
    /// otherwise. The out hash is null when there is no newline and holds the trailing line even on
    /// a mismatch. Text ending in "\n" gives an empty hash, so it fails.
    /// </summary>
    public static string ValidateJson(string text, out string hash, string hashKey = HashKey)
    {
        int idx = text.LastIndexOf("\n");
        if (idx < 0)
        {
            hash = null;
            return null;
        }
        string json = text.Substring(0, idx);
        hash = text.Substring(idx + 1);
        string md5 = Util.Md5(json + hashKey);
        if (hash != md5)
        {
            return null;
        }
        return json;
    }

    /// <summary>
    /// Duplicates return before subscribing to activeSceneChanged, so only the kept instance
    /// adjusts the scene counter.
    /// </summary>
    void Awake()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        if (Platform.SDKINT < 21)
        {
            Application.targetFrameRate = 54;
        }
        else
        {
            Application.targetFrameRate = 60;
        }
        Input.multiTouchEnabled = false;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }

        SceneManager.activeSceneChanged += OnSceneChanged;

        // The title scene seeds the stack so PopScene always has an entry to fall back to.
        _scenes.Push("Scenes/title");
    }

    /// <summary>
    /// Turns on analytics collection and uses the device id as the analytics user id.
    /// </summary>
    private static void InitializeFirebase()
    {
        Util.Log("Enabling data collection.");
        FirebaseAnalytics.SetAnalyticsCollectionEnabled(true);
        FirebaseAnalytics.SetUserId(ClientInfo.DeviceId);
    }

    /// <summary>
    /// Duplicates stop here. The kept instance sets an initial safe area without the banner
    /// adjustment that CheckSafeArea applies.
    /// </summary>
    protected override void Started()
    {
        base.Started();
        if (_instance != this)
        {
            return;
        }

        _safeArea = Screen.safeArea;
        if (_safeArea.width > Screen.width)
        {
            _safeArea.width = Screen.width;
        }
        if (_safeArea.height > Screen.height)
        {
            _safeArea.height = Screen.height;
        }

        Application.lowMemory += OnLowMemory;
    }

    void OnLowMemory()
    {
        Resources.UnloadUnusedAssets();
    }

    static System.Action<Task<DependencyStatus>> ann;

    /// <summary>
    /// Does not call CheckSafeArea, so SafeArea reflects the banner only after the next
    /// CheckSafeArea.
    /// </summary>
    public static void ShowBanner()
    {
        ShowedBanner = true;
        ShowedNativeBanner = true;
        AdManager.SetVisibleBanner(true);
        PopupManager.Instance.SetVisibleBannerBG();
    }

    /// <summary>
    /// Does nothing unless the banner is marked shown. With destory false, the native banner stays
    /// marked shown, so HideNativeBanner can still hide it later.
    /// </summary>
    public static void HideBanner(bool destory = true)
    {
        if (!ShowedBanner)
        {
            return;
        }

        ShowedBanner = false;
        PopupManager.Instance.SetVisibleBannerBG();
        if (destory)
        {
            ShowedNativeBanner = false;
            AdManager.RemoveBanner();
        }
        else
        {
            ShowedNativeBanner = true;
        }
    }

    /// <summary>
    /// Hides the banner view through AdManager without removing it, unlike HideBanner with destory
    /// true.
    /// </summary>
    public static void HideNativeBanner()
    {
        if (!ShowedNativeBanner)
        {
            return;
        }

        ShowedNativeBanner = false;
        AdManager.SetVisibleBanner(false);
    }

    /// <summary>
    /// Failed downloads (null sprite) are not cached. extra is only non-null for images from the
    /// .7z path in _DownloadImage.
    /// </summary>
    public void PreloadExternalImage(string url, int expireTime)
    {
        DownloadImage(url, (Sprite sp, IDictionary extra) => {
            if (sp != null)
            {
                ExternalImage.Cache(url, sp, extra, expireTime);
            }
        });
    }

    public string CurrentName
    {
        get
        {
            return SceneManager.GetActiveScene().name;
        }
    }

    /// <summary>
    /// Substring match, so any active scene whose name contains "lobby" counts.
    /// </summary>
    public bool IsLobbyScene()
    {
        return CurrentName.IndexOf("lobby") > -1;
    }

    /// <summary>
    /// When the requested scene is already on top, it reloads without pushing again, so reloading
    /// does not grow the stack. Each call adds one pending load.
    /// </summary>
    public void PushScene(string scene)
    {
        if (_scenes.Count > 0 && _scenes.Peek() == scene)
        {
            _sceneChangingCount++;
            SceneManager.LoadSceneAsync(scene);
        }
        else
        {
            _scenes.Push(scene);
            _sceneChangingCount++;
            SceneManager.LoadSceneAsync(scene);
        }
    }

    /// <summary>
    /// Disables the IAP handler before the scene is replaced.
    /// </summary>
    public void MoveScene(string scene)
    {
        IAPHelper.Instance.EnabledHandler = false;
        ReplaceScene(scene);
    }

    /// <summary>
    /// Never pops the last entry; it pops the current scene and loads the one beneath it.
    /// </summary>
    public void PopScene()
    {
        if (_scenes.Count <= 1)
        {
            return;
        }

        _scenes.Pop();
        _sceneChangingCount++;
        SceneManager.LoadSceneAsync(_scenes.Peek());
    }

    public void ReplaceScene(string scene)
    {
        SetScene(scene);
    }

    /// <summary>
    /// Replaces the top entry, then PushScene finds the scene on top and only loads it. Example:
    /// [title, lobby] with SetScene("game") becomes [title, game].
    /// </summary>
    public void SetScene(string scene)
    {
        if (_scenes.Count > 0)
        {
            _scenes.Pop();
        }
        _scenes.Push(scene);
        PushScene(scene);
    }

    public T InstantiateResource<T>(string path, Transform parent = null) where T : Object
    {
        return InstantiateResource<T>(path, Vector3.zero, parent);
    }

    /// <summary>
    /// Without a parent, the copy keeps the prefab's own position. With one, localPosition is
    /// converted to world space through parent.TransformPoint and the copy gets identity rotation.
    /// </summary>
    public T InstantiateResource<T>(string path, Vector3 localPosition, Transform parent = null) where T : Object
    {
        T origin = LoadResource<T>(path);
        if (origin == null)
        {
            return null;
        }

        if (parent == null)
        {
            return Instantiate(origin);
        }
        else
        {
            return Instantiate(origin, parent.TransformPoint(localPosition), Quaternion.identity, parent);
        }
    }

    /// <summary>
    /// The callback gets null when the load fails, the asset cannot be turned into T, or the parent
    /// is inactive (activeSelf only) when loading finishes.
    /// </summary>
    public void InstantiateResourceAsync<T>(string path, UnityAction<T> cb, Transform parent = null) where T : Object
    {
        LoadResourceAsync<T>(path, (res) =>
        {
            T origin = ConvertT<T>(res);
            if (origin == null)
            {
                cb(null);
            } else if (parent == null)
            {
                cb(Instantiate(origin));
            } else if (parent.gameObject.activeSelf)
            {
                cb(Instantiate(origin, parent));
            } else
            {
                cb(null);
            }
        });
    }

    /// <summary>
    /// Tries a direct cast, then a component of type T on a loaded GameObject. Example: a prefab
    /// asked for as a component type returns that component, or null if the prefab lacks it.
    /// </summary>
    private T ConvertT<T>(Object o) where T : Object
    {
        T cast = o as T;
        if (cast != null)
        {
            return cast;
        }

        GameObject go = o as GameObject;
        if (go == null)
        {
            return null;
        }
        return go.GetComponent<T>();
    }

    private class RequestInfo
    {
        public List<UnityAction<Object>> cbs = new List<UnityAction<Object>>();
    }

    /// <summary>
    /// Pending loads keyed by path alone, so a second request for the same path waits on the first
    /// and gets the asset of the type the first request asked for.
    /// </summary>
    private Dictionary<string, RequestInfo> _requestMap = new Dictionary<string, RequestInfo>();
    public void LoadResourceAsync<T>(string path, UnityAction<Object> cb) where T : Object
    {
        StartCoroutine(_LoadResourceAsync(path, typeof(T), cb));
    }

    private IEnumerator _LoadResourceAsync(string path, Type type, UnityAction<Object> cb)
    {
        RequestInfo info;
        if (_requestMap.ContainsKey(path))
        {
            info = _requestMap[path];
            info.cbs.Add(cb);
            yield break;
        }

        info = new RequestInfo();
        info.cbs.Add(cb);
        _requestMap[path] = info;

        var req = Resources.LoadAsync(path, type);
        yield return req;

        // The entry is removed before the callbacks run, so a callback that asks for the same path
        // starts a fresh load. Callbacks run in the order they registered.
        _requestMap.Remove(path);

        for (int i = 0; i < info.cbs.Count; ++i)
        {
            info.cbs[i].Invoke(req.asset);
        }

        info = null;
    }

    /// <summary>
    /// Sprites are looked up in SpriteHelper first; Resources.Load is the fallback for every type.
    /// </summary>
    public T LoadResource<T>(string path) where T : Object
    {
        T result = null;
        if (typeof(T) == typeof(Sprite))
        {
            result = SpriteHelper.GetSprite(path) as T;
            if (result != null)
            {
                return result;
            }
        }
        result = Resources.Load<T>(path);
        return result;
    }

    private IEnumerator _PreloadResourceAsync(string path, Type type, UnityAction<Object> cb)
    {
        var req = Resources.LoadAsync(path, type);
        yield return req;

        cb(req.asset);
    }

    /// <summary>
    /// path and types are parallel lists, and types must be at least as long as path. Every load
    /// starts immediately in the loop below, and each completion decrements cbCount. callback runs
    /// once when the count reaches zero. Example: three paths call back after the third load
    /// finishes; an empty list calls back at once.
    /// </summary>
    public void PreloadResourceAsync(List<string> path, List<Type> types, UnityAction callback)
    {
        if (path.Count == 0)
        {
            if (callback != null)
            {
                callback();
            }
            return;
        }

        int idx = -1;
        int cbCount = path.Count;
        UnityAction<Object> cb = null;
        cb = (res) => {
            cbCount--;

            if (idx + 1 >= path.Count)
            {
                if (cbCount == 0 && callback != null)
                {
                    callback();
                }
            } else
            {
                idx++;
                StartCoroutine(_PreloadResourceAsync(path[idx], types[idx], cb));
            }
        };

        while (idx + 1 < path.Count)
        {
            idx++;
            StartCoroutine(_PreloadResourceAsync(path[idx], types[idx], cb));
        }
    }

    /// <summary>
    /// Static map of pending downloads by URL; each list collects the callbacks waiting on one
    /// request.
    /// </summary>
    static Dictionary<string, List<UnityAction<Sprite, IDictionary>>> _callbacks = new Dictionary<string, List<UnityAction<Sprite, IDictionary>>>();

    /// <summary>
    /// A URL already in flight only gains another callback; the first request starts the coroutine.
    /// </summary>
    public void DownloadImage(string url, UnityAction<Sprite, IDictionary> cb)
    {
        if (_callbacks.ContainsKey(url))
        {
            _callbacks[url].Add(cb);
        }
        else
        {
            _callbacks.Add(url, new List<UnityAction<Sprite, IDictionary>>());
            _callbacks[url].Add(cb);
            StartCoroutine(_DownloadImage(url));
        }
    }

    void FireDownloadCbs(UnityAction<Sprite, IDictionary>[] cbs, Sprite sp, IDictionary extra = null)
    {
        for (int i = 0; i < cbs.Length; ++i)
        {
            cbs[i](sp, extra);
        }
    }
    /// <summary>
    /// Callbacks are copied and removed before decoding, so requests that arrive during decoding
    /// start a new download. Every path ends in exactly one FireDownloadCbs call, with null on any
    /// failure.
    /// </summary>
    private IEnumerator _DownloadImage(string url)
    {
        var www = new WWW(url);
        yield return www;

        var cbs = _callbacks[url].ToArray();
        _callbacks.Remove(url);

        if (!string.IsNullOrEmpty(www.error))
        {
            www.Dispose();
            FireDownloadCbs(cbs, null);
            yield break;
        }

        string ext;
        // The extension is taken from the URL without its query. Example: "bg.7z?v=2" gives ".7z".
        int idx = url.IndexOf("?");
        if (idx > -1)
        {
            ext = Path.GetExtension(url.Substring(0, idx)).ToLower();
        }
        else
        {
            ext = Path.GetExtension(url).ToLower();
        }

        Texture2D tex = null;
        if (ext == ".7z")
        {
            if (www.bytes == null || www.bytes.Length == 0)
            {
                www.Dispose();
                FireDownloadCbs(cbs, null);
                yield break;
            }
            // The bytes are copied before www is disposed, because the unzip callback runs later.
            var raw = new byte[www.bytes.Length];
            Array.Copy(www.bytes, raw, www.bytes.Length);

            www.Dispose();

            SevenZipManager.Instance.Unzip(raw, (bytes) => {
                if (bytes == null)
                {
                    FireDownloadCbs(cbs, null);
                    return;
                }
                // Cats.ReadCats splits the unzipped bytes into pixel data and an extra dictionary;
                // width, height and ext are read from extra, and extra is passed on to the
                // callbacks.
                var catsData = Cats.ReadCats(bytes);
                var extra = catsData.extra;

                int width = JsonUtil.GetInt(catsData.extra, "width", 0);
                int height = JsonUtil.GetInt(catsData.extra, "height", 0);
                ext = JsonUtil.GetString(catsData.extra, "ext");
                if (catsData.data == null)
                {
                    www.Dispose();
                    FireDownloadCbs(cbs, null);
                }
                else
                {
                    DataToTexture(catsData.data, width, height, ext, (texture) =>
                    {
                        if (texture == null)
                        {
                            www.Dispose();
                            FireDownloadCbs(cbs, null);
                        }
                        else
                        {
                            www.Dispose();
                            // Sprites use a bottom-left pivot, 100 pixels per unit and extrude 1,
                            // the same as the plain-texture branch.
                            FireDownloadCbs(cbs, Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0, 0), 100, 1), extra);
                        }

                    }, true);
                }

            });
        }
        else if ((tex = www.texture) != null)
        {
            var s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0, 0), 100, 1);
            www.Dispose();
            FireDownloadCbs(cbs, s);
        }
        else
        {
            www.Dispose();
            FireDownloadCbs(cbs, null);
        }
    }

    /// <summary>
    /// A missing file calls cb(null) synchronously; otherwise the data arrives after one or more
    /// frames.
    /// </summary>
    public void ReadFileAsync(string path, UnityAction<byte[]> cb)
    {
        if (!File.Exists(path))
        {
            cb(null);
        } else
        {
            StartCoroutine(_ReadFileAsync(path, cb));
        }
    }

    /// <summary>
    /// Shared by all concurrent reads, so the 64 KiB pause counts bytes across every open read.
    /// Example: 128 reads of 512 bytes reach 65536, which is not over the limit, and the 129th
    /// (66048) triggers a pause.
    /// </summary>
    private int _readCounter = 0;
    private IEnumerator _ReadFileAsync(string path, UnityAction<byte[]> cb)
    {
        using (var fs = File.OpenRead(path))
        {
            using (var ms = new MemoryStream())
            {
                int offset = 0;
                int readed = 0;
                byte[] buf = new byte[512];
                while (offset < fs.Length)
                {
                    readed = fs.Read(buf, 0, buf.Length);
                    ms.Write(buf, 0, readed);
                    offset += readed;

                    _readCounter += readed;
                    if (_readCounter > InteruptReadBytes)
                    {
                        _readCounter = 0;
                        yield return new WaitForFixedUpdate();
                    }
                }

                cb(ms.ToArray());
            }
        }
    }

    private const int InteruptReadBytes = 1024 * 64;
    private int _readTextureCounter = 0;
    private const int InteruptReadTextureBytes = 1024 * 512;

    /// <summary>
    /// With sync true, the texture is built and cb runs before this returns; otherwise the
    /// coroutine may first wait 0.1 s.
    /// </summary>
    public void DataToTexture(byte[] textureData, int w, int h, string ext, UnityAction<Texture2D> cb, bool flip = false, bool sync = false)
    {
        if (sync)
        {
            cb(_DataToTexture(textureData, w, h, ext, flip));
        }
        else
        {
            StartCoroutine(_DataToTexture(textureData, w, h, ext, cb, flip));
        }
    }

    /// <summary>
    /// ".astc" is raw ASTC 6x6 data in a linear texture and ".rgb" is raw RGB24 data of w*h*3
    /// bytes. Any other ext goes to LoadImage, which decodes PNG or JPG and resizes the texture to
    /// the image, ignoring w and h. flip only affects ".rgb".
    /// </summary>
    private Texture2D _DataToTexture(byte[] textureData, int w, int h, string ext, bool flip = false)
    {
        if (ext == ".astc")
        {
            var texture = new Texture2D(w, h, TextureFormat.ASTC_6x6, false, true);
            texture.LoadRawTextureData(textureData);
            texture.Apply(false);
            return texture;
        }
        else if (ext == ".rgb")
        {
            var texture = new Texture2D(w, h, TextureFormat.RGB24, false);
            texture.LoadRawTextureData(textureData);

            texture.Apply(false);

            if (flip)
            {
                // Copies pixels into a new texture with rows reversed, turning the image upside
                // down, then destroys the unflipped texture.
                var texture2 = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
                int width = texture.width;
                int height = texture.height;
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        texture2.SetPixel(x, height - y - 1, texture.GetPixel(x, y));
                    }
                }
                texture2.Apply(false);
                Destroy(texture);
                return texture2;
            }
            return texture;
        }
        else
        {
            var texture = new Texture2D(w, h);
            texture.LoadImage(textureData);
            return texture;
        }
    }

    /// <summary>
    /// Checks the shared counter before decoding: once more than 512 KiB has been decoded since the
    /// last pause, it waits 0.1 s. Example: three 300 KiB textures total 600 KiB after the second,
    /// so the third waits, resets the counter and then adds its own 300 KiB.
    /// </summary>
    private IEnumerator _DataToTexture(byte[] textureData, int w, int h, string ext, UnityAction<Texture2D> cb, bool flip)
    {
        if (_readTextureCounter > InteruptReadTextureBytes)
        {
            _readTextureCounter = 0;
            yield return new WaitForSeconds(0.1f);
        }
        _readTextureCounter += textureData.Length;
        cb(_DataToTexture(textureData, w, h, ext, flip));
    }

    public void Download(string url, UnityAction<byte[]> cb)
    {
        StartCoroutine(_Download(url, cb));
    }

    /// <summary>
    /// Returns a copy of the bytes made before www is disposed, or null on any request error.
    /// </summary>
    private IEnumerator _Download(string url, UnityAction<byte[]> cb)
    {
        var www = new WWW(url);
        yield return www;
 
        if (!string.IsNullOrEmpty(www.error))
        {
            www.Dispose();
            cb(null);
            yield break;
        }

        var copied = new byte[www.bytes.Length];
        Array.Copy(www.bytes, copied, www.bytes.Length);
        www.Dispose();
        cb(copied);
    }

}
