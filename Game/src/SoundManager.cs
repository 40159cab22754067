/*
 * Plays background music and short effects through AudioSource children of a 'sounds' object,
 * loading clips by name under 'sound/' and caching most of them in a static pool. Static tables
 * filled in the static constructor give per-clip volumes, per-clip limits on simultaneous plays,
 * clips kept out of the pool, and group names that resolve to one of several variant clips.
 * PlayEffect and PlayEffectSync first resolve a group name. GetEffect then throttles repeats,
 * loads the clip through GetClip, picks or creates an effect source, sets its clip and volume, and
 * hands it back to be played. Mute flags persist through SaveHelper and are restored in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class SoundManager : MonoBehaviourEx
{
    /// <summary>
    /// Number of effect sources found in the scene at start, and the simultaneous-play limit for
    /// any clip missing from _maxPlay.
    /// </summary>
    private const int DefaultMaxPlay = 3;
    /// <summary>
    /// Per-clip volume; clips not listed play at 1.0.
    /// </summary>
    private static Dictionary<string, float> _volumMap = new Dictionary<string, float>();
    private static Dictionary<string, int> _maxPlay = new Dictionary<string, int>();
    private static Dictionary<string, SoundGroup> _soundGroup = new Dictionary<string, SoundGroup>();
    /// <summary>
    /// Clips named here are loaded on every request and never stored in _pool.
    /// </summary>
    private static HashSet<string> _exceptPoolList = new HashSet<string>();

    private static Dictionary<string, AudioClip> _pool = new Dictionary<string, AudioClip>();
    public static SoundManager Instance { get { return _instance; } }
    private static SoundManager _instance = null;
    private Transform _sounds;
    private AudioSource _music;
    private string _lastMusic;
    private float _orgMusicVolume;
    /// <summary>
    /// Upper bound for ids allocated automatically in GetEffect; maxId tracks the highest id
    /// allocated so far and is 2 after Awake.
    /// </summary>
    public const int MAXID = 30;
    private int maxId;
    /// <summary>
    /// These sit above MAXID, so automatic allocation never reaches them; they are used only when a
    /// caller passes them as id, and that path creates a source without checking the cap.
    /// </summary>
    public const int ID_UI = 31;
    public const int ID_BLOCK = 32;
    private Dictionary<int, AudioSource> _effectSources = new Dictionary<int, AudioSource>();
    /// <summary>
    /// Maps a clip name to the Time.frameCount of its last request, used to drop repeats within two
    /// frames.
    /// </summary>
    private Dictionary<string, int> _effectTimeHistory = new Dictionary<string, int>();
    /// <summary>
    /// Maps a source id to a counter incremented each time GetEffect hands that source out.
    /// </summary>
    private Dictionary<int, int> _effectTokens = new Dictionary<int, int>();

    private bool _muteMusic;
    private bool _muteEffect;

    /// <summary>
    /// Groups marked true pick a random variant; the rest cycle through their variants in order.
    /// </summary>
    static SoundManager()
    {
        _exceptPoolList.Add("bgm_ingame");
        _exceptPoolList.Add("bgm_lobby");

        _maxPlay.Add("ufo_move", 1);
        _maxPlay.Add("increase_coin", 7);
        _maxPlay.Add("eggmonina_s_attack", 1);
        _maxPlay.Add("eggmonina_m_attack", 1);
        _maxPlay.Add("eggmonina_l_attack", 1);
        _maxPlay.Add("break_block1", DefaultMaxPlay);
        _maxPlay.Add("break_block2", DefaultMaxPlay);
        _maxPlay.Add("door_open", 2);

        _volumMap.Add("bgm_ingame2", 0.8f);
        _volumMap.Add("btnclick", 0.9f);
        _volumMap.Add("open_popup", 0.9f);
        _volumMap.Add("close_popup", 0.9f);

        _volumMap.Add("block_drop", 0.8f);
        _volumMap.Add("block_move1", 0.75f);

        _volumMap.Add("ending_movebonus1", 0.7f);
        _volumMap.Add("ending_movebonus2", 0.7f);
        _volumMap.Add("ending_movebonus3", 0.7f);

        _volumMap.Add("obstacle_dust", 0.95f);
        _volumMap.Add("item_create_pop", 0.85f);
        _volumMap.Add("item_create1", 0.9f);
        _volumMap.Add("item_create2", 0.7f);
        _volumMap.Add("item_combi", 0.9f);

        _volumMap.Add("item_fire_star", 0.7f);


        _volumMap.Add("item_ready_bomb", 0.8f);
        _volumMap.Add("item_ready_rocket", 0.8f);
        _volumMap.Add("item_fire_rocket1", 1.0f);
        _volumMap.Add("item_fire_rocket2", 1.0f); 

        _volumMap.Add("item_start_raygun", 0.75f);
        _volumMap.Add("item_loop_raygun", 0.4f);
        _volumMap.Add("item_fire_raygun1", 0.25f);
        _volumMap.Add("item_fire_raygun2", 0.25f);
        _volumMap.Add("item_fire_raygun3", 0.25f);
        _volumMap.Add("item_fire_raygunraygun", 0.85f);

        _volumMap.Add("obstacle_bubble2", 0.85f);
        _volumMap.Add("obstacle_stardust1", 0.8f);        

        _volumMap.Add("soltelio_step1", 0.8f);
        _volumMap.Add("soltelio_step2", 0.7f);
        _volumMap.Add("soltelio_step3", 0.7f);

        _volumMap.Add("soltelio_board_disable1", 0.7f);
        _volumMap.Add("soltelio_board_disable2", 0.7f);
        _volumMap.Add("soltelio_board_enable1", 0.7f);
        _volumMap.Add("soltelio_board_enable2", 0.7f);

        _volumMap.Add("ufo_attack", 0.7f);
        _volumMap.Add("ufo_move", 0.5f);
        _volumMap.Add("ufo_remove", 0.7f);

        _soundGroup.Add("obstacle_steelball", new SoundGroup(new string[]{"obstacle_steelball1", "obstacle_steelball2"}, true));
        _soundGroup.Add("obstacle_woodbox", new SoundGroup(new string[]{"obstacle_woodbox1", "obstacle_woodbox2"}, true));
        _soundGroup.Add("soltelio_board_enable", new SoundGroup(new string[]{"soltelio_board_enable1", "soltelio_board_enable2"}, true));
        _soundGroup.Add("soltelio_board_disable", new SoundGroup(new string[]{"soltelio_board_disable1", "soltelio_board_disable2"}, true));
        _soundGroup.Add("soltelio_energy",        new SoundGroup(new string[]{"soltelio_energy1", "soltelio_energy2", "soltelio_energy3"}, true));
        _soundGroup.Add("obstacle_oddryball",  new SoundGroup(new string[]{"obstacle_oddryball1", "obstacle_oddryball2"}));
        _soundGroup.Add("soltelio_step", new SoundGroup(new string[]{"soltelio_step1", "soltelio_step2", "soltelio_step3"}, true));
        _soundGroup.Add("item_create", new SoundGroup(new string[]{"item_create1", "item_create2"}, true));
        _soundGroup.Add("item_fire_raygun", new SoundGroup(new string[]{"item_fire_raygun1", "item_fire_raygun2", "item_fire_raygun3"}));
        _soundGroup.Add("item_fire_bomb", new SoundGroup(new string[]{"item_fire_bomb1", "item_fire_bomb2"}));
        _soundGroup.Add("break_block", new SoundGroup(new string[]{"break_block1", "break_block2"}));       
        _soundGroup.Add("obstacle_ice", new SoundGroup(new string[]{"obstacle_ice1", "obstacle_ice2", "obstacle_ice3"}));
        _soundGroup.Add("obstacle_rock", new SoundGroup(new string[]{"obstacle_rock1", "obstacle_rock2", "obstacle_rock3"}, true));
        _soundGroup.Add("fireworks", new SoundGroup(new string[]{"firework1", "firework2", "firework3"}, true));
        _soundGroup.Add("ending_movebonus", new SoundGroup(new string[]{"ending_movebonus1", "ending_movebonus2", "ending_movebonus3"}));
        _soundGroup.Add("obstacle_stardust", new SoundGroup(new string[]{"obstacle_stardust1"})); 
    }

    /// <summary>
    /// The scene object needs a 'sounds' child holding 'bgm' and 'effect0' to 'effect2'; effect0 is
    /// later cloned for every extra source.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
        else if (_instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        _sounds = transform.Find("sounds");
        _music = TransformUtil.FindComponent<AudioSource>(_sounds, "bgm");
        for (int i = 0; i < DefaultMaxPlay; i++)
        {
            _effectSources.Add(i, TransformUtil.FindComponent<AudioSource>(_sounds, "effect" + i));
        }
        maxId = _effectSources.Count - 1;

        // Any stored value above 0 counts as muted.
        _muteMusic = SaveHelper.Instance.GetInt("MuteMusic", 0) > 0;
        _muteEffect = SaveHelper.Instance.GetInt("MuteEffect", 0) > 0;
    }

    /// <summary>
    /// Returns 0 for an id never handed out. A caller that kept the value from its callback can
    /// compare it later to tell whether the source was handed out again.
    /// </summary>
    public int GetToken(int id)
    {
        return Util.GetDictionaryVal<int, int>(_effectTokens, id, 0);
    }

    public bool MuteMusic
    {
        get {
            return _muteMusic;
        }
        // Unmuting replays the track requested while muted, if any, with a 0.4s fade; otherwise it
        // calls Play on the current source.
        set
        {
            if (value)
            {
                SaveHelper.Instance.Put("MuteMusic", 1);
            }
            else
            {
                SaveHelper.Instance.Put("MuteMusic", 0);
            }

            _muteMusic = value;

            if (_music == null) return;

            if (_muteMusic)
            {
                _music.Pause();
            }
            else
            {
                if (string.IsNullOrEmpty(_lastMusic))
                {
                    _music.Play();
                }
                else
                {
                    PlayMusic(_lastMusic, 0.4f);
                }
            }
        }
    }

    public bool MuteEffect
    {
        get
        {
            return _muteEffect;
        }
        set
        {
            if (value)
            {
                SaveHelper.Instance.Put("MuteEffect", 1);

            }else{
                SaveHelper.Instance.Put("MuteEffect", 0);
            }

            _muteEffect = value;
            // Muting stops every effect source; unmuting does not restart them.
            if (_muteEffect)
            {
                foreach (KeyValuePair<int, AudioSource> pair in _effectSources)
                    pair.Value.Stop();
            }
        }
    }

    /// <summary>
    /// Each drop path reports (null, -1) to cb. A non-null source arrives stopped, with its clip,
    /// volume and loop already set, and the caller starts it. An id of -1 means a source is picked
    /// automatically.
    /// </summary>
    public void GetEffect(string clipPath, UnityAction<AudioSource, int> cb, int id=-1, bool sync=false)
    {
        if (MuteEffect)
        {
            cb.Invoke(null, -1);
            return;
        }

        // Automatic requests for a clip requested less than two frames ago are dropped: a request
        // at frame 100 blocks another at frame 101 but not one at 102. The history is updated
        // below even for explicit ids.
        if (id == -1)
        {
            int lastPlayFrame = Util.GetDictionaryVal<string, int>(_effectTimeHistory, clipPath, 0);
            
            if ((Time.frameCount - lastPlayFrame) < 2)
            {
                cb.Invoke(null, -1);
                return;
            }
        }

        Util.AddToDictionary<string, int>(_effectTimeHistory, clipPath, Time.frameCount, true);

        GetClip(sync, clipPath, (AudioClip clip)=>{
            if (clip == null)
            {
                Debug.LogWarning("ignored audio: " + clipPath);
                cb.Invoke(null, -1);
                return;
            }

            AudioSource source = null;
            if (id == -1)
            {
                // find a free one
                int playingSame = 0;
                // Playing instances are matched by clip.name against the requested name.
                foreach (KeyValuePair<int, AudioSource> pair in _effectSources)
                {
                    if (pair.Value.isPlaying && pair.Value.clip != null && pair.Value.clip.name == clipPath)
                    {
                        playingSame++;
                    }
                }

                int maxPlay = Util.GetDictionaryVal<string, int>(_maxPlay, clipPath, DefaultMaxPlay);
                // At the limit, the first source already playing this clip is stopped and reused;
                // for example, a second ufo_move (limit 1) cuts off the previous one.
                if(playingSame >= maxPlay)
                {
                    foreach (KeyValuePair<int, AudioSource> pair in _effectSources)
                    {
                        if (pair.Value.isPlaying && pair.Value.clip != null && pair.Value.clip.name == clipPath)
                        {
                            id = pair.Key;
                            source = pair.Value;
                            source.Stop();
                            break;
                        }
                    }

                    if (source == null)
                    {
                        cb.Invoke(null, -1);
                        return;
                    }
                }
                else    
                {
                    // Below the limit, the first idle source is taken in dictionary order.
                    foreach (KeyValuePair<int, AudioSource> pair in _effectSources)
                    {
                        if (pair.Value.isPlaying == false)
                        {
                            id = pair.Key;
                            source = pair.Value;
                            break;
                        }
                    }
                }                

                // With no idle source, a new one is cloned from effect0 under 'sounds', for ids up
                // to 30; beyond that the effect is dropped.
                if (source == null)
                {
                    // no free one, create a new one
                    if (maxId >= SoundManager.MAXID)
                    {
                        cb.Invoke(null, -1);
                        return;
                    }

                    maxId ++;
                    id = maxId;
                    source = GameObject.Instantiate<AudioSource>(_effectSources[0], _sounds);
                    source.name = "effect" + id;
                    _effectSources.Add(id, source);   
                }
            }
            else
            {
                // An explicit id is served either by stopping and reusing its existing source or
                // by creating a new clone under that id.
                if (_effectSources.ContainsKey(id))
                {
                    source = _effectSources[id];
                }
                else
                {
                    source = GameObject.Instantiate<AudioSource>(_effectSources[0], _sounds);
                    source.name = "effect" + id;
                    _effectSources.Add(id, source);   
                }
                source.Stop();
            }

            source.clip = clip;
            float volume = Util.GetDictionaryVal<string, float>(_volumMap, clipPath, 1.0f);
            source.volume = volume;

            // A reused source may still have loop set by an earlier caller; clearing it makes
            // every handout start non-looping.
            if (source.loop)
            {
                source.loop = false;
            }

            // The counter wraps back to 0 once it would reach int.MaxValue.
            int token = Util.GetDictionaryVal<int, int>(_effectTokens, id, 0) + 1;
            if (token >= int.MaxValue)
            {
                token = 0;
            }
            Util.AddToDictionary<int, int>(_effectTokens, id, token, true);

            cb.Invoke(source, id);
        });
    }

    /// <summary>
    /// Group names are resolved to one variant first, so throttling, limits and volume apply to the
    /// variant's own name. When effects are muted, it returns without calling cb; otherwise cb gets
    /// null if the effect was dropped.
    /// </summary>
    public void PlayEffect(string clipPath, int id=-1, UnityAction<AudioSource> cb=null)
    {
        if (MuteEffect)
            return;

        if (_soundGroup.ContainsKey(clipPath))
        {
            clipPath = _soundGroup[clipPath].Get();
        }

        GetEffect(clipPath, (AudioSource source, int targetId)=>{
            if (source != null)
                source.Play();
            if (cb != null)
                cb.Invoke(source);
        }, id, false);
    }

    /// <summary>
    /// Same as PlayEffect, but a clip not already pooled is loaded with LoadResource during this
    /// call.
    /// </summary>
    public void PlayEffectSync(string clipPath, int id=-1, UnityAction<AudioSource> cb=null)
    {
        if (MuteEffect)
            return;

        if (_soundGroup.ContainsKey(clipPath))
        {
            clipPath = _soundGroup[clipPath].Get();
        }

        GetEffect(clipPath, (AudioSource source, int targetId)=>{
            if (source != null)
                source.Play();
            if (cb != null)
                cb.Invoke(source);
        }, id, true);
    }

    public void FadeOutMusic(bool withStop = true, float duration = 0.5f)
    {
        FadeOut(_music, duration, withStop);
    }

    /// <summary>
    /// The volume is relative to the current track's table volume: bgm_ingame2 is 0.8, so
    /// FadeMusic(0.5) fades to 0.4.
    /// </summary>
    public void FadeMusic(float volume = 1f, float duration = 0.4f)
    {
        if (_music != null)
        {
            _music.DOFade(_orgMusicVolume * volume, duration);
        }
    }

    /// <summary>
    /// Tweens the volume linearly to 0 and, when withStop is set, stops the source at the end;
    /// otherwise it keeps playing silently. With duration 0 the stop or mute also happens at once.
    /// </summary>
    private void FadeOut(AudioSource source, float duration, bool withStop = true)
    {        
        if (duration == 0.0f)
        {
            if (withStop)
            {
                source.Stop();
            } else {
                source.volume = 0.0f;
            }
        }

        if (source != null)
        {            
            source.DOFade(0.0f, duration).OnComplete(()=>{
                if (withStop)
                {                
                    source.Stop();
                }
            }).SetEase(Ease.Linear);
        }
    }

    /// <summary>
    /// Every source, idle or not, gets a 0.2s fade and stop.
    /// </summary>
    public void FadeOutAllEffect()
    {
        foreach (KeyValuePair<int, AudioSource> pair in _effectSources)
        {
            FadeOut(pair.Value, 0.2f, true);
        }
    }    

    /// <summary>
    /// While music is muted only the name is remembered, for MuteMusic to play on unmute; otherwise
    /// the stored name is cleared.
    /// </summary>
    public void PlayMusic(string clipPath, float fadeDuration = 0.4f)
    {
        if (MuteMusic)
        {
            _lastMusic = clipPath;
            return;
        }

        _lastMusic = null;

        GetClip(false, clipPath, (AudioClip clip)=>{
            if (clip == null)
            {
                Debug.LogWarning("ignored audio: " + clipPath);
                return;
            }

            // The clip starts at volume 0 and fades linearly to its table volume, which is also
            // kept in _orgMusicVolume for FadeMusic.
            if (_music != null)
            {
                _music.clip = clip;
                _music.Play();
                _music.volume = 0;
                float volume = Util.GetDictionaryVal<string, float>(_volumMap, clipPath, 1.0f);
                _orgMusicVolume = volume;

                _music.DOFade(volume, fadeDuration).SetEase(Ease.Linear);
            }
        });
    }    

    /// <summary>
    /// Pooled clips return at once. A failed load passes null and caches nothing, so a later
    /// request tries again. The sync flag chooses LoadResource over LoadResourceAsync.
    /// </summary>
    private void GetClip(bool sync, string clipPath, UnityAction<AudioClip> cb)
    {
        if (_pool.ContainsKey(clipPath))
        {
            cb.Invoke(_pool[clipPath]);
            return;
        }

        if(sync){
            AudioClip clip = Common.Instance.LoadResource<AudioClip>("sound/" + clipPath);
            if (clip == null)
            {
                cb.Invoke(null);
                return;
            }
            if (!_exceptPoolList.Contains(clipPath))
                Util.AddToDictionary<string, AudioClip>(_pool, clipPath, clip, true);
            cb.Invoke(clip);
        }else{
            Common.Instance.LoadResourceAsync<AudioClip>("sound/" + clipPath,
            delegate(UnityEngine.Object o)
            {
                if (o == null)
                {
                    cb.Invoke(null);
                    return;
                }
                if (!_exceptPoolList.Contains(clipPath))
                    Util.AddToDictionary<string, AudioClip>(_pool, clipPath, o as AudioClip, true);
                cb.Invoke(o as AudioClip);
            });
        }
    }

    /// <summary>
    /// Each group name shares one instance from the static table, so the sequential position is
    /// common to all callers of that name.
    /// </summary>
    private class SoundGroup
    {
        private string[] _playlist;
        private bool _random;
        private int _idx = -1;

        public SoundGroup(string[] playlist, bool random=false)
        {
            _playlist = playlist;
            _random = random;
        }

        public string Get()
        {
            // Random mode draws an index from Util.Random(0, Length - 1).
            if (_random)
            {
                return _playlist[Util.Random(0, _playlist.Length - 1)]; 
            }
            // Sequential mode starts at -1, so three variants come out as 0, 1, 2, 0 and so on.
            _idx ++;
            if (_idx >= _playlist.Length)
            {
                _idx = 0;
            }
            return _playlist[_idx];
        }
    }
}
