/*
 * Holds one player's progress and makes it persist: level and level-bonus indices, coins, lives
 * with timed regeneration, unlimited-life and VIP windows, and item counts, mostly in CryptLong
 * wrappers read through Get and written through Set. Most setters raise the Dirty flag and stamp
 * DirtyTime, which UserInfoManager polls to call Save and to decide on uploads. Load reads the
 * JSON string stored under "UserInfo" through SaveHelper, applies pending "ulivesTime" and
 * "vipTime" grants, and snapshots the Init fields. Save writes the same keys back. Instance is the
 * live profile, and OverrideFromServerData replaces it with ServerData.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using MiniJSONLib;

public class UserInfo
{
    /// <summary>
    /// Static tuning values, exposed as ints through CReward, InitCoin and MaxLife.
    /// </summary>
    public static CryptLong _creward = new CryptLong(500);
    public static CryptLong _initCoin = new CryptLong(2000);
    public static CryptLong _maxLife = new CryptLong(5);
	/// <summary>
	/// 60*15*1 = 900, in the same units as Util.NowUnixTimeStamp; this is the time one life takes
	/// to regenerate.
	/// </summary>
	private static CryptInt LifeChargeTime = new CryptInt(60 * 15*1); //// 15분

    public static UserInfo ServerData;

    /// <summary>
    /// Time of the last dirty marking; Save clears _dirty but leaves this, so UserInfoManager can
    /// compare it with its last upload time.
    /// </summary>
    private float _dirtyTime;
    /// <summary>
    /// Set only inside the constructor, so that setting default values does not mark a new profile
    /// dirty.
    /// </summary>
    private bool _ignoreDirty;
    private bool _dirty;
    private int _p;
    public long InitVIPTime;
	private CryptLong _lastVIPGiftTime = new CryptLong(0);
    private CryptLong _vipStartTime = new CryptLong(0);
    private CryptLong _vipEndTime = new CryptLong(0);

    private int _version;
    public bool Abuser;    

    //-------------

    public long LevelUpdateTime;
    public long GID;
    public string NickName;
    public int UIcon;
    public List<int> UIcons = new List<int>();

    private CryptLong _level = new CryptLong(0);
    private long _levelTryCount;
    private CryptLong _levelBonusIdx = new CryptLong(-1);
    private CryptLong _levelBonusIdx2 = new CryptLong(-1);

    private CryptLong _coin = new CryptLong(0);
    private CryptLong _waitingNewEpisode = new CryptLong(0);// 다음화 기다리기 횟수.

    public long InitInfinityLife;
    public long InitLifeUsedTime;
    public int InitLife;
    private CryptLong _infinityLifeStartTime = new CryptLong(0);
    private CryptLong _infinityLifeEndTime = new CryptLong(0);
    /// <summary>
    /// -1 means the regeneration clock is idle, which happens when lives are full.
    /// </summary>
    private CryptLong _lifeUsedTime = new CryptLong(-1);

    private int _virtualLife;
    private CryptLong _life = new CryptLong(0);

    private Dictionary<string, CryptLong> _itemData = new Dictionary<string, CryptLong>();

    public static int CReward{get{return (int)_creward.Get();}}

    public static CryptLong GetCReward()
    {
        return _creward;
    }


    public static int InitCoin{get{return (int)_initCoin.Get();}}
	public static int MaxLife{get{return (int)_maxLife.Get();}}

    /// <summary>
    /// Built with autoLoad true, so it loads saved data if a UserInfoManager already exists at that
    /// moment.
    /// </summary>
    private static UserInfo _instance = new UserInfo();
    public static UserInfo Instance { get { return _instance; } }

    public float DirtyTime { get { return _dirtyTime; } }

    public bool Dirty
    {
        get { return _dirty; }
        private set
        {
            // While defaults are being set, neither the flag nor DirtyTime changes.
            if (_ignoreDirty)
                return;

            _dirty = value;
            _dirtyTime = Time.realtimeSinceStartup;
        }
    }

    public bool IsPaidUser { get { return PaidUser == 1; } }
    public int PaidUser
    {
        get { return _p; }
        set { 
            _p = value;
            Dirty = true;
            EventManager.TriggerEvent(EventName.ChangedPaidUser, null);
        } 
    }

    public long LastVIPGiftTime{
        get{return _lastVIPGiftTime.Get();}
        set{_lastVIPGiftTime.Set(value);}
    }

    public long VIPStartTime { get { return _vipStartTime.Get(); } set { _vipStartTime.Set(value); } }
    public long VIPEndTime { get { return _vipEndTime.Get(); } set { _vipEndTime.Set(value); } }
    public bool IsVIP { get { return VIPTime > 0; } }
    /// <summary>
    /// Remaining VIP duration: 0 before the start time, otherwise the end time minus now, floored
    /// at 0. For example, start 1000, end 1600 and now 1200 give 400.
    /// </summary>
    public long VIPTime { get {
            
            if (Util.NowUnixTimeStamp() < VIPStartTime)
                return 0;

            return (long)Mathf.Max(VIPEndTime - Util.NowUnixTimeStamp(), 0);
        } 
        // Takes a duration, not an end time: a positive value starts the window now and ends it
        // value later, and 0 or a negative value clears both bounds.
        set{
            if(value<0)value=0;

            if (value  == 0)
            {
                VIPStartTime = 0;
                VIPEndTime = 0;
            }
            else
            { 

                VIPStartTime = Util.NowUnixTimeStamp();
                VIPEndTime = VIPStartTime + value;
            }
            

            Dirty = true; } }

    public int Version { get{ return _version;} set{ _version=value; Dirty = true;}}

    public long LevelTryCount{ get {
            // When no count is stored and Level is above 1, an attempt count is estimated from
            // Level and cached. Level 20 gives ceil(20/0.7)=29, level 50 gives ceil(50/0.5)=100
            // and level 150 gives ceil(150/0.4)=375.
            if(Level>1 && _levelTryCount == 0)
            {
                if(Level < 30)
                    _levelTryCount = Mathf.CeilToInt(Level / 0.7f);
                else if (Level < 100)
                    _levelTryCount = Mathf.CeilToInt(Level / 0.5f); 
                else
                    _levelTryCount = Mathf.CeilToInt(Level / 0.4f); 
            }

            return _levelTryCount;

        } 
        set
        { 
            _levelTryCount = value;
        }
    }

    /// <summary>
    /// Level divided by attempts, with the divisor at least 1; level 20 with 29 attempts gives
    /// about 0.69.
    /// </summary>
    public float WinRate { get{return Level/Mathf.Max((float)LevelTryCount,1);}} 
    public int Level { get { return (int)_level.Get(); } set { _level.Set(value); Dirty = true; } }
    public int LevelBonusIdx { get{ return (int)_levelBonusIdx.Get();} set { _levelBonusIdx.Set(value); Dirty =true; }}
    public int LevelBonusIdx2 { get{ return (int)_levelBonusIdx2.Get();} set { _levelBonusIdx2.Set(value); Dirty =true; }}
    /// <summary>
    /// Both indices start at -1, so a fresh profile uses the second bonus table until LevelBonusIdx
    /// is set.
    /// </summary>
    public bool IsLevelBonusType2() { return LevelBonusIdx == -1;}

    public int Coin { get { return (int)_coin.Get(); } set { if(value < 0) value = 0; _coin.Set(value); Dirty = true; } }
    public int WaitingNewEpisode { get { return (int)_waitingNewEpisode.Get(); } set { _waitingNewEpisode.Set(value); Dirty = true; } }

    public long InfinityLifeStartTime { get { return _infinityLifeStartTime.Get(); } set { _infinityLifeStartTime.Set(value); } }
    public long InfinityLifeEndTime { get { return _infinityLifeEndTime.Get(); } set { _infinityLifeEndTime.Set(value); } }
    public long InfinityLife { 
        get {

            // Remaining unlimited-life time, floored at 0; unlike VIPTime, it ignores the start
            // time.
            return (long)Mathf.Max(InfinityLifeEndTime - Util.NowUnixTimeStamp(), 0);
            
        } 
        set
        {
            if(value<0)value=0;

            if(value == 0)
            {
                InfinityLifeStartTime = 0;
                InfinityLifeEndTime = 0;
            }
            else
            { 
                
                // Granting unlimited time first refills lives, and SetLife(MaxLife) also sets the
                // regeneration clock to -1.
                SetLife(MaxLife);

                InfinityLifeStartTime = Util.NowUnixTimeStamp();
                InfinityLifeEndTime = InfinityLifeStartTime + value;
            }
            

            Dirty = true;
        }
    }

    public long LifeUsedTime { get { return _lifeUsedTime.Get(); } set { _lifeUsedTime.Set(value); Dirty = true; } }

    public int VirtualLife { get{return _virtualLife;}}

    public int Life { get {

            return (int)_life.Get();

        } }

    /// <summary>
    /// True only when no stored lives remain and no unlimited-life time is left.
    /// </summary>
    public bool NoLife { get { return Life == 0 && InfinityLife == 0; } }

    public void SetLife(int life, bool withVirtual = true)
    {
        // Dropping below MaxLife starts the clock only if it is idle, so an earlier start time is
        // kept. Reaching MaxLife exactly stops it. A value above MaxLife leaves the clock as it is
        // and is then clamped.
        if (life < MaxLife && LifeUsedTime == -1)
            LifeUsedTime = Util.NowUnixTimeStamp();
        else if (life == MaxLife)
            LifeUsedTime = -1;
		if(life > MaxLife) life = MaxLife;
        _life.Set(life);

        // Passing false leaves the displayed virtual count unchanged until SyncVirtualLife is
        // called.
        if (withVirtual)
            _virtualLife = life;

        Dirty = true;
    }


    public void SyncVirtualLife()
    {
        _virtualLife = Life;
    }


    public int GetItemCount(string itemid)
    {
        // An unknown item id reads as 0.
        if (_itemData.ContainsKey(itemid) )
            return (int)_itemData[itemid].Get();
           
        

        return 0;
    }

    public void SetItemCount(string itemid, int count)
    {
        if (count < 0)
            count = 0;

        if (_itemData.ContainsKey(itemid))
        {
            _itemData[itemid].Set(count);
        }
        else
        {
            _itemData.Add(itemid, new CryptLong(count));
        }

        Dirty = true;
    }

    public void AddItemCount(string itemid, int count)
    {
        // Read, add, then write, so the count can go down but SetItemCount clamps the result at 0.
        SetItemCount(itemid, GetItemCount(itemid) + count);
    }

    public void UpdateTime()
    {
        if (Life < MaxLife)
        {
            long ts = Util.NowUnixTimeStamp() - LifeUsedTime;

            // Counts whole charge periods since LifeUsedTime. With Life 2 and 2000 elapsed, n = 2,
            // so Life becomes 4 and the clock moves forward 1800, which keeps the remaining 200
            // toward the next life.
            int n = (int)Mathf.Floor(ts / LifeChargeTime.Get());
            if (n > 0)
            {
                _life.Set(Mathf.Min(Life + n, MaxLife));
                _virtualLife = Mathf.Min(_virtualLife + n, MaxLife);

                // Once lives are full the clock goes idle; otherwise it advances by whole periods
                // only, so partial progress is not lost.
                if (Life == MaxLife)
                    LifeUsedTime = -1;
                else
                    LifeUsedTime = LifeUsedTime + n * LifeChargeTime.Get();

                Dirty = true;
            }
        }
    }


    public long GetRemainingLifeChargeTime()
    {
        // Time left until the next life is added; with 200 already elapsed this gives 700. It is
        // meaningful only while LifeUsedTime is not -1.
        return LifeChargeTime.Get() - (Util.NowUnixTimeStamp() - LifeUsedTime);

    }

    public UserInfo(bool autoLoad=true)
    {
        // PaidUser still raises ChangedPaidUser here; only the dirty marking is suppressed.
        _ignoreDirty = true;

        PaidUser = 0;
        Version = 0;

        Level = 1;
        LevelUpdateTime = Util.NowUnixTimeStamp();

        _life.Set(MaxLife);
        _virtualLife = MaxLife;

        Coin = InitCoin;
        SetItemCount("startitem_rocket", 3);
        SetItemCount("startitem_bomb", 3);
        SetItemCount("startitem_raygun", 3);

        _ignoreDirty = false;

        if (autoLoad && UserInfoManager.Instance != null)
            Load();
    }

    public void Load()
    {
        
        string json = SaveHelper.Instance.GetString("UserInfo");
        // Missing or unparsable data leaves the constructor defaults in place.
        if (string.IsNullOrEmpty(json))
            return;
        
        IDictionary dic = Json.Deserialize(json) as IDictionary;
        if (dic == null)
            return;

        bool saveFlag = false;

        Abuser = JsonUtil.GetBool(dic, "abs");
        LastVIPGiftTime = JsonUtil.GetInt(dic, "vipGiftTime");

        // Every read passes the current value as the default, so an absent key keeps the
        // constructor's value.
        PaidUser = JsonUtil.GetInt(dic, "p", PaidUser);
        Version = JsonUtil.GetInt(dic, "version", Version);

        LevelUpdateTime = JsonUtil.GetInt64(dic, "lvupdateTime", LevelUpdateTime);
        GID = JsonUtil.GetInt64(dic, "gid", GID);
        NickName = JsonUtil.GetString(dic, "nname");
        UIcon = JsonUtil.GetInt(dic, "uicon");
        _levelTryCount = JsonUtil.GetInt64(dic, "lvtryCount");

        IList uicons = JsonUtil.Get<IList>(dic, "uicons");
        if (uicons != null)
        {
            for (int i = 0; i < uicons.Count; ++i )
            {
                // Only positive icon ids are appended to the existing list.
                if(JsonUtil.GetInt(uicons, i) > 0)
                UIcons.Add(JsonUtil.GetInt(uicons, i));
            }
        }

        Level = JsonUtil.GetInt(dic, "level", Level);
        LevelBonusIdx = JsonUtil.GetInt(dic, "levelBonusIdx", LevelBonusIdx);
        LevelBonusIdx2 = JsonUtil.GetInt(dic, "levelBonusIdx2", LevelBonusIdx2);

        Coin = JsonUtil.GetInt(dic, "coin", Coin);

        // The clock must be loaded before SetLife. If the loaded life is below MaxLife and the
        // clock is -1, SetLife starts it at the current time.
        LifeUsedTime = JsonUtil.GetInt64(dic, "lifeUsedTime", LifeUsedTime);
        SetLife(JsonUtil.GetInt(dic, "life", Life));

        InfinityLifeStartTime = JsonUtil.GetInt64(dic, "infinityLifeStartTime", InfinityLifeStartTime);
        InfinityLifeEndTime = JsonUtil.GetInt64(dic, "infinityLifeEndTime", InfinityLifeEndTime);

        // Expired windows are reset to 0/0.
        if(InfinityLife == 0)
        {
            InfinityLifeStartTime = 0;
            InfinityLifeEndTime = 0;
        }


        VIPStartTime = JsonUtil.GetInt64(dic, "vipStartTime", VIPStartTime);
        VIPEndTime = JsonUtil.GetInt64(dic, "vipEndTime", VIPEndTime);
        
        if(VIPTime == 0)
        {
            VIPStartTime = 0;
            VIPEndTime = 0;
        }

        WaitingNewEpisode = JsonUtil.GetInt(dic, "waitingNewEpisode", WaitingNewEpisode);

        IDictionary itemData = JsonUtil.Get<IDictionary>(dic, "itemData");
        if (itemData != null)
        {
            foreach (object key in itemData.Keys)
            {
                // For an item that already exists, an absent or unreadable entry keeps its current
                // count; a new item defaults to 0.
                if (_itemData.ContainsKey(key.ToString()))
                {
					SetItemCount(key.ToString(), JsonUtil.GetInt(itemData, key.ToString(), (int)_itemData[key.ToString()].Get()));
                }
                else
                {
                    SetItemCount(key.ToString(), JsonUtil.GetInt(itemData, key.ToString(), 0));
                }
            }
        }

        if (LifeUsedTime > 0)
        {
			// The clock is kept no earlier than now minus 900*5 = 4500. Offline regeneration
			// therefore never counts more periods than a full refill needs.
			LifeUsedTime = Mathf.Max((int)LifeUsedTime, (int)Util.NowUnixTimeStamp() - LifeChargeTime.Get() * MaxLife);
        }

		long ulivesTime = SaveHelper.Instance.GetLong("ulivesTime");
		// A pending unlimited-life grant replaces the current window only if it is longer, and
		// setting it refills lives. It applies only while Level is at most ClientInfo.MaxLevel.
		if (ulivesTime > 0 && Level <= ClientInfo.MaxLevel && InfinityLife < ulivesTime)
		{
			InfinityLife = ulivesTime;
			InitLifeUsedTime = -1;
		}
		// The pending key is removed once it is considered, whether or not it was longer, and a
		// save is forced so the removal persists alongside the profile.
		if (ulivesTime > 0 && Level <= ClientInfo.MaxLevel)
		{
			SaveHelper.Instance.Remove("ulivesTime",false);
			saveFlag = true;
		}
		long vipTime = SaveHelper.Instance.GetLong("vipTime");
		if (vipTime > 0 && Level <= ClientInfo.MaxLevel && VIPTime < vipTime)
		{
			VIPTime = vipTime;
		}
		if (vipTime > 0 && Level <= ClientInfo.MaxLevel)
		{
			SaveHelper.Instance.Remove("vipTime",false);
			saveFlag = true;
		}
		if (saveFlag)
		{
			Save();
        }

		// Snapshot of the values as they stand after loading and grants.
		InitInfinityLife = InfinityLife;
		InitLife = Life;
		InitLifeUsedTime = LifeUsedTime;
    }

    public void Save()
    {
        // Dirty is cleared before writing, so changes made during the write mark the profile
        // again.
        if (!Dirty)
            return;

        Dirty = false;
		
		Dictionary<string, object> dic = new Dictionary<string, object>();
		
		dic.Add("abs", Abuser);
		dic.Add("vipGiftTime", LastVIPGiftTime);
        dic.Add("p", PaidUser);
        dic.Add("version", Version);

        dic.Add("lvupdateTime", LevelUpdateTime);
        dic.Add("gid", GID);
        dic.Add("nname", NickName);
        dic.Add("uicon", UIcon);
        dic.Add("uicons", UIcons);
        // Read through the property, so a lazily estimated count is stored and later loaded as a
        // real value.
        dic.Add("lvtryCount", LevelTryCount);
		
		dic.Add("level", Level);
        dic.Add("levelBonusIdx", LevelBonusIdx);
        dic.Add("levelBonusIdx2", LevelBonusIdx2);

        dic.Add("coin", Coin);
        // The keys must match those read in Load; virtual life is not stored.
        dic.Add("life", _life.Get());
        dic.Add("infinityLifeStartTime", InfinityLifeStartTime);
        dic.Add("infinityLifeEndTime", InfinityLifeEndTime);

        dic.Add("vipStartTime", VIPStartTime);
        dic.Add("vipEndTime", VIPEndTime);
        dic.Add("lifeUsedTime", LifeUsedTime);
        dic.Add("waitingNewEpisode", WaitingNewEpisode);

        var itemDic = new Dictionary<string, long>();
        foreach (var kv in _itemData)
        {
            itemDic.Add(kv.Key, kv.Value.Get());
        }
       
        dic.Add("itemData", itemDic);
       
        // "ctime" records when the profile was last saved.
        SaveHelper.Instance.Put("ctime", Util.NowUnixTimeStamp(), false);
        SaveHelper.Instance.Put("UserInfo", Json.Serialize(dic));
    }

    public static void Reset()
    {
        // Creates a fresh default profile without loading saved data.
        _instance = new UserInfo(false);
    }

    /// <summary>
    /// ServerData must be set before this is called. A local paid flag is carried over, then the
    /// server copy becomes the instance and is saved at once.
    /// </summary>
    public static void OverrideFromServerData()
    {
        if (_instance.PaidUser == 1)
        {
            ServerData.PaidUser = 1;
        }

        _instance = ServerData;
        ServerData = null;

        // Forced dirty so Save does not return early.
        _instance.Dirty = true;
        _instance.Save();
    }

    public int GetMinLevelBonusIdx(int lv=-1)
    {
        if (lv == -1)
            lv = Level;

        if (IsLevelBonusType2())
        {
           // ClientInfo receives the level and the index after the last claimed one, from
           // whichever table is active.
           return ClientInfo.GetMinLevelBonusIdx2(lv, LevelBonusIdx2+1);
        }

        return ClientInfo.GetMinLevelBonusIdx(lv, LevelBonusIdx+1);
    }

    public int GetLevelBonusIdx()
    {
        if (IsLevelBonusType2())
            return LevelBonusIdx2;

        return LevelBonusIdx;
    }

    public int LevelToLevelBonusIdx(int lv)
    {
        if (IsLevelBonusType2())
            return ClientInfo.GetLevelBonusIndex2(lv);

        return ClientInfo.GetLevelBonusIndex(lv);
    }

    public bool IsExistsLevelBonus(int lv=-1)
    {
        if (lv == -1)
            lv = Level;
        

        // A bonus is pending when the claimed index is below the minimum index for the level.
        return GetLevelBonusIdx() < GetMinLevelBonusIdx(lv);
    }

    //현재 얻을수 있는 보상.(레벨보상/다음화 기다리기)
    public GiftInfo GetCurrentLevelBonus()
    {
        // Returns the gift at the first unclaimed index from the active table, or null when
        // nothing is pending.
        int n = GetMinLevelBonusIdx();
        if (GetLevelBonusIdx() < n)
        {
            if (IsLevelBonusType2())
                return ClientInfo.GetLevelBonus2(n);

            return ClientInfo.GetLevelBonus(n);
        }

        return null;
    }

    public void UpdateLevelBonusIdx()
    {
        // Marks bonuses as claimed up to the current minimum index, which also makes the object
        // dirty.
        if(IsLevelBonusType2())
            LevelBonusIdx2 = GetMinLevelBonusIdx();
        else
            LevelBonusIdx = GetMinLevelBonusIdx();
    }

    public int GetLevelBonusStartLevel(int lvBonusIdx)
    {
        if(IsLevelBonusType2())
            return ClientInfo.GetLevelBonusStartLevel2(lvBonusIdx);

        return ClientInfo.GetLevelBonusStartLevel(lvBonusIdx);
    }

    public int GetLevelBonusEndLevel(int lvBonusIdx)
    {
        if(IsLevelBonusType2())
            return ClientInfo.GetLevelBonusEndLevel2(lvBonusIdx);

        return ClientInfo.GetLevelBonusEndLevel(lvBonusIdx);
    }
}
