/*
 * Maps string keys to prefab resource paths for the in-game board, blocks, obstacles, monsters,
 * special items and mode objects, and keeps one BlockPool reachable through the static Instance.
 * BlockPoolID gives named constants for some of those keys, and each of its values equals a key
 * that Init passes to AddPrefab. Awake keeps the first BlockPool to wake and destroys later ones.
 * It subscribes the kept one to Unity's Application.lowMemory event so that it calls the inherited
 * ReleaseUnusingAll. Init adds every key/path pair and only then calls base.Init; a repeat call
 * that finds _inited true does neither.
 */
using UnityEngine;

/// <summary>
/// Each value here is a pool key, not a path, and must stay equal to the first argument of its
/// AddPrefab call in Init for the constant to name a registered prefab.
/// </summary>
public class BlockPoolID
{
    public const string JellrotJoint = "jellrot_joint";
    public const string JellrotAni = "jellrot_ani";
    public const string JellrotEye = "jellrot_eye";
    public const string JellroJoint = "jellro_joint";
    public const string JellroAni = "jellro_ani";
    public const string JellroEye = "jellro_eye";

    public const string MonsterLife = "monster_life";
    public const string MonsterLifeHalf = "monster_life_half";

    /// <summary>
    /// The Soltelio names are tied to oddryball keys as they stand; key oddryball1 loads
    /// oddryball_01, so the key and the file name are spelled differently.
    /// </summary>
    public const string SoltelioBall1 = "oddryball1";
    public const string SoltelioBall2 = "oddryball2";
    public const string SoltelioBall3 = "oddryball3";
    public const string SoltelioBall4 = "oddryball4";
    public const string SoltelioBall5 = "oddryball5";

    public const string PortalIn = "portalIn";
    public const string PortalOut = "portalOut";
    public const string BoardCenter0 = "boardCenter0";
    public const string BoardCenter1 = "boardCenter1";
    public const string BoardEdge = "boardEdge";
    public const string BoardEdgeSide = "boardEdgeSide";
    public const string BoardSide = "boardSide";
    public const string BoardEdge2 = "boardEdge2";
    public const string BoardEdge3 = "boardEdge3";

    /// <summary>
    /// Handle pipe keys are short forms of their paths: h_pipe_s loads handle_pipe_s, and h_pipe
    /// loads handle_pipe.
    /// </summary>
    public const string HandlePipeStart = "h_pipe_s";
    public const string HandlePipeMiddle = "h_pipe_m";
    public const string HandlePipeEnd = "h_pipe_e";
    public const string HandlePipe = "h_pipe";
}

public class BlockPool : ObjectPool
{
    /// <summary>
    /// Set only in the first Awake; Instance returns null until a BlockPool has woken.
    /// </summary>
    static private BlockPool _instance;
    static public BlockPool Instance
    {
        get { return _instance; }
    }

    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else if (_instance != this)
        {
            // A duplicate destroys its whole GameObject, with any other components on it, and
            // returns before subscribing, so only the kept instance listens for low memory.
            Destroy(gameObject);
            return;
        }
        Application.lowMemory += OnLowMemory;
    }

    /// <summary>
    /// Unity raises lowMemory when the device reports memory pressure; no key is passed, so which
    /// pooled objects are released is decided by the inherited ReleaseUnusingAll.
    /// </summary>
    void OnLowMemory()
    {
        ReleaseUnusingAll();
    }

    public override void Init()
    {
        // _inited is inherited and not set in this method; once it is true, a repeat call
        // registers nothing and skips base.Init.
        if (_inited == true)
        {
            return;
        }

        // The first argument is the key callers use and the second is the resource path;
        // blockMaker and linkBlock have no BlockPoolID constant, so they are named only by these
        // literals here.
        AddPrefab("blockMaker", "prefabs/ingame/blockMaker");
        AddPrefab("linkBlock", "prefabs/ingame/linkBlock");

        // Board keys equal the last path segment, the same strings as the BlockPoolID board and
        // portal constants.
        AddPrefab("portalIn", "prefabs/ingame/board/portalIn");
        AddPrefab("portalOut", "prefabs/ingame/board/portalOut");
        AddPrefab("boardCenter0", "prefabs/ingame/board/boardCenter0");
        AddPrefab("boardCenter1", "prefabs/ingame/board/boardCenter1");
        AddPrefab("boardEdge", "prefabs/ingame/board/boardEdge");
        AddPrefab("boardEdgeSide", "prefabs/ingame/board/boardEdgeSide");
        AddPrefab("boardSide", "prefabs/ingame/board/boardSide");
        AddPrefab("boardEdge2", "prefabs/ingame/board/boardEdge2");
        AddPrefab("boardEdge3", "prefabs/ingame/board/boardEdge3");

        // The suffixes b, g, p, r, v and w recur in EffectPool's shake_block_ and score_ keys.
        AddPrefab("block_b", "prefabs/ingame/normal/block_b");
        AddPrefab("block_g", "prefabs/ingame/normal/block_g");
        AddPrefab("block_p", "prefabs/ingame/normal/block_p");
        AddPrefab("block_r", "prefabs/ingame/normal/block_r");
        AddPrefab("block_v", "prefabs/ingame/normal/block_v");
        AddPrefab("block_w", "prefabs/ingame/normal/block_w");

        // reggmonina keys load rockegg files from the obstacle folder, while the eggmonina keys
        // below load from the monster folder.
        AddPrefab("reggmonina_l", "prefabs/ingame/object/obstacle/rockegg_l");
        AddPrefab("reggmonina_m", "prefabs/ingame/object/obstacle/rockegg_m");
        AddPrefab("reggmonina_s", "prefabs/ingame/object/obstacle/rockegg_s");

        AddPrefab("eggmonina_l", "prefabs/ingame/object/monster/eggmonina_l");
        AddPrefab("eggmonina_m", "prefabs/ingame/object/monster/eggmonina_m");
        AddPrefab("eggmonina_s", "prefabs/ingame/object/monster/eggmonina_s");

        AddPrefab("hotdig_l", "prefabs/ingame/object/monster/hotdig_l");
        AddPrefab("hotdig_m", "prefabs/ingame/object/monster/hotdig_m");

        // jellrot and jellro each have a body key plus _ani, _eye and _joint keys; only the three
        // suffixed keys of each have BlockPoolID constants.
        AddPrefab("jellrot", "prefabs/ingame/object/monster/jellrot");
        AddPrefab("jellrot_ani", "prefabs/ingame/object/monster/jellrot_ani");
        AddPrefab("jellrot_eye", "prefabs/ingame/object/monster/jellrot_eye");
        AddPrefab("jellrot_joint", "prefabs/ingame/object/monster/jellrot_joint");

        AddPrefab("jellro", "prefabs/ingame/object/monster/jellro");
        AddPrefab("jellro_ani", "prefabs/ingame/object/monster/jellro_ani");
        AddPrefab("jellro_eye", "prefabs/ingame/object/monster/jellro_eye");
        AddPrefab("jellro_joint", "prefabs/ingame/object/monster/jellro_joint");

        AddPrefab("monster_life", "prefabs/ingame/object/monster/monster_life");
        AddPrefab("monster_life_half", "prefabs/ingame/object/monster/monster_life_half");

        AddPrefab("ufo", "prefabs/ingame/object/monster/ufo");

        AddPrefab("leon", "prefabs/ingame/object/monster/leon");

        AddPrefab("heli", "prefabs/ingame/object/monster/heli");

        AddPrefab("bubble", "prefabs/ingame/object/obstacle/bubble");
        AddPrefab("dust", "prefabs/ingame/object/obstacle/dust");
        AddPrefab("ice", "prefabs/ingame/object/obstacle/ice");
        AddPrefab("rock", "prefabs/ingame/object/obstacle/rock");
        // Key and file name differ here: sticky loads flubber and carrot_seed loads carrotseed, so
        // a search by file name does not find the key.
        AddPrefab("sticky", "prefabs/ingame/object/obstacle/flubber");
        AddPrefab("stardust", "prefabs/ingame/object/obstacle/stardust");
        AddPrefab("carrot", "prefabs/ingame/object/obstacle/carrot");
        AddPrefab("carrot_seed", "prefabs/ingame/object/obstacle/carrotseed");
        AddPrefab("wall", "prefabs/ingame/object/obstacle/wall");
        AddPrefab("woodbox", "prefabs/ingame/object/obstacle/woodbox");
        AddPrefab("capsule", "prefabs/ingame/object/obstacle/capsule");
        AddPrefab("gemstone", "prefabs/ingame/object/obstacle/gemstone");
        AddPrefab("steelball", "prefabs/ingame/object/obstacle/steelball");
        AddPrefab("paint", "prefabs/ingame/object/obstacle/paint");
        AddPrefab("door", "prefabs/ingame/object/obstacle/door");
        AddPrefab("fan", "prefabs/ingame/object/obstacle/fan");
        AddPrefab("carrot_can", "prefabs/ingame/object/obstacle/carrot_can");

        AddPrefab("handle", "prefabs/ingame/object/obstacle/handle");
        AddPrefab("h_pipe_s", "prefabs/ingame/object/obstacle/handle_pipe_s");
        AddPrefab("h_pipe_m", "prefabs/ingame/object/obstacle/handle_pipe_m");
        AddPrefab("h_pipe_e", "prefabs/ingame/object/obstacle/handle_pipe_e");
        AddPrefab("h_pipe", "prefabs/ingame/object/obstacle/handle_pipe");

        AddPrefab("bulb", "prefabs/ingame/object/obstacle/bulb");
        AddPrefab("bulbbox", "prefabs/ingame/object/obstacle/bulbbox");

        // oddryball1 to oddryball5 back SoltelioBall1 to SoltelioBall5; oddrygen, in the same
        // folder, has no constant.
        AddPrefab("oddryball1", "prefabs/ingame/object/mode/oddryball_01");
        AddPrefab("oddryball2", "prefabs/ingame/object/mode/oddryball_02");
        AddPrefab("oddryball3", "prefabs/ingame/object/mode/oddryball_03");
        AddPrefab("oddryball4", "prefabs/ingame/object/mode/oddryball_04");
        AddPrefab("oddryball5", "prefabs/ingame/object/mode/oddryball_05");
        AddPrefab("oddrygen", "prefabs/ingame/object/mode/oddrygen");

        // Special items load from prefabs/ingame/special; rocket_h and rocket_v are two keys with
        // two prefabs.
        AddPrefab("raygun", "prefabs/ingame/special/raygun");
        AddPrefab("bomb", "prefabs/ingame/special/bomb");
        AddPrefab("rocket_h", "prefabs/ingame/special/rocket_h");
        AddPrefab("rocket_v", "prefabs/ingame/special/rocket_v");
        AddPrefab("star", "prefabs/ingame/special/star");
        AddPrefab("starbomb", "prefabs/ingame/special/starbomb");
        AddPrefab("starrocket", "prefabs/ingame/special/starrocket");
        AddPrefab("moves5", "prefabs/ingame/special/moves5");
        AddPrefab("moves2", "prefabs/ingame/special/moves2");

        // ChristmasGift
        AddPrefab("christmasgift_01", "prefabs/christmas/prefabs/ingame/christmasgift_01");
        AddPrefab("christmasgift_02", "prefabs/christmas/prefabs/ingame/christmasgift_02");
        AddPrefab("christmasgift_03", "prefabs/christmas/prefabs/ingame/christmasgift_03");
        AddPrefab("christmasgift_04", "prefabs/christmas/prefabs/ingame/christmasgift_04");
        AddPrefab("christmasgift_05", "prefabs/christmas/prefabs/ingame/christmasgift_05");
        AddPrefab("christmasgift_06", "prefabs/christmas/prefabs/ingame/christmasgift_06");
        AddPrefab("christmasgift_07", "prefabs/christmas/prefabs/ingame/christmasgift_07");
        AddPrefab("christmasgift_08", "prefabs/christmas/prefabs/ingame/christmasgift_08");
        AddPrefab("christmasgift_09", "prefabs/christmas/prefabs/ingame/christmasgift_09");
        AddPrefab("christmasgift_10", "prefabs/christmas/prefabs/ingame/christmasgift_10");
        AddPrefab("christmasgift_11", "prefabs/christmas/prefabs/ingame/christmasgift_11");
        AddPrefab("christmasgift_12", "prefabs/christmas/prefabs/ingame/christmasgift_12");
        AddPrefab("christmasgift_13", "prefabs/christmas/prefabs/ingame/christmasgift_13");
        AddPrefab("christmasgift_14", "prefabs/christmas/prefabs/ingame/christmasgift_14");
        AddPrefab("christmasgift_15", "prefabs/christmas/prefabs/ingame/christmasgift_15");
        AddPrefab("christmasgift_16", "prefabs/christmas/prefabs/ingame/christmasgift_16");
        AddPrefab("christmasgift_17", "prefabs/christmas/prefabs/ingame/christmasgift_17");

        // Runs after every AddPrefab in this method, the seventeen numbered gift keys from
        // prefabs/christmas included, and only on a call that found _inited false.
        base.Init();
    }
}
