/*
 * Names the UI effect prefabs and registers them with a pool. UIEffectPoolID holds the string
 * keys, Init maps each key to its resource path before passing to base.Init, and ResetCoin
 * restores a reused coin's scale, tint and animation. ResourceUI passes these keys as effect ids.
 */
using UnityEngine;
using UnityEngine.Events;

public class UIEffectPoolID
{
    public const string Coin = "coin";
    public const string AddCoin = "buy_coin";
    public const string AddHeart = "buy_heart";
    public const string AddItem = "buy_5moves";
    public const string ReachGoal = "effect_reach_goal";
    public const string Unlock = "btn_lock_effect";
    public const string Level = "levelreward_star";
    public const string OpenItem = "effect_openitem";
    public const string Toast = "toast";
    public const string RankUp = "wt_rankup";
    public const string RankUpFinal = "wt_rankup_final";
    public const string EmptyImg = "empty_img";
}

public class UIEffectPool : ObjectPool
{
    private static UIEffectPool _instance;
    public static UIEffectPool Instance { get { return _instance; } }

    private void Awake()
    {
        if (_instance == null)
            _instance = this;
        else if (_instance != this)
        {
            // A second copy destroys its own GameObject and leaves the first as Instance.
            Destroy(gameObject);
            return;
        }
    }

    public override void Init()
    {
        // Returns early when _inited is set, so the prefabs are not registered again.
        if (_inited)
            return;

        AddPrefab(UIEffectPoolID.Coin, "prefabs/common/coin");
        AddPrefab(UIEffectPoolID.Unlock, "prefabs/ui/effect/btn_lock_effect");
        AddPrefab(UIEffectPoolID.AddItem, "prefabs/ui/effect/buy_5moves");
        AddPrefab(UIEffectPoolID.AddCoin, "prefabs/ui/effect/buy_coin");
        AddPrefab(UIEffectPoolID.AddHeart, "prefabs/ui/effect/buy_heart");
        AddPrefab(UIEffectPoolID.Toast, "prefabs/ui/effect/toast");
        AddPrefab(UIEffectPoolID.OpenItem, "prefabs/ui/effect/effect_openitem");
        AddPrefab(UIEffectPoolID.Level, "prefabs/ui/levelreward_star");
        AddPrefab(UIEffectPoolID.ReachGoal, "prefabs/ui/effect/effect_reach_goal");
        AddPrefab(UIEffectPoolID.RankUp, "prefabs/dailytournament/effect/effect_tour_me_rankup");
        AddPrefab(UIEffectPoolID.RankUpFinal, "prefabs/dailytournament/effect/effect_tour_me_rankup_final");
        AddPrefab(UIEffectPoolID.EmptyImg, "prefabs/ui/emptyImg");

        base.Init();
    }

    /// <summary>
    /// Expects the transform to carry a SpriteRenderer and a MonoBehaviourEx. Animation starts
    /// through OnStarted with a speed from Util.Random(0.5f, 1f) and a start point from
    /// Util.Random(0f, 1f), so coins reset together play out of step.
    /// </summary>
    public static void ResetCoin(Transform coin)
    {
        coin.localScale = Vector3.one;
        coin.GetComponent<SpriteRenderer>().color = Color.white;
        coin.GetComponent<MonoBehaviourEx>().OnStarted(delegate (MonoBehaviourEx m)
        {
            m.AniHelper.Animator.speed = Util.Random(0.5f, 1f);
            m.AniHelper.Play("coin", Util.Random(0f, 1f));
        });
    }
}
