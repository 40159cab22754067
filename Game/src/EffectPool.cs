/*
 * Maps string keys to effect prefab paths for matches, special-item fire and shake, monster and
 * obstacle removal, mode, hint, score, generator and gift visuals, and keeps one EffectPool
 * reachable through the static Instance. EffectPoolID names most of those keys, and each of its
 * values is registered by an AddPrefab call in Init. The shake_block_ and leon_ die keys are
 * registered without a constant. Awake and the low-memory hookup follow the same rule as BlockPool
 * but use a separate static field, so one of each pool can be kept at once. Init adds every pair,
 * then calls base.Init, and returns at once when _inited is already true.
 */
using UnityEngine;

public class EffectPoolID
{
	/// <summary>
	/// Suffixed match keys b, g, p, r, v and w sit beside MatchBlock, whose key has no suffix; all
	/// seven load from prefabs/effect rather than prefabs/ingame.
	/// </summary>
	public const string MatchBlockB = "effect_block_match_b";
	public const string MatchBlockG = "effect_block_match_g";
	public const string MatchBlockP = "effect_block_match_p";
	public const string MatchBlockR = "effect_block_match_r";
	public const string MatchBlockV = "effect_block_match_v";
	public const string MatchBlockW = "effect_block_match_w";
	public const string MatchBlock = "effect_block_match";
	public const string CreateItem = "effect_item_create";
	/// <summary>
	/// SwapBlock's key is effect_move, and GameItemSelect loads from prefabs/ui/effect, unlike the
	/// in-game effect folders.
	/// </summary>
	public const string SwapBlock = "effect_move";
	public const string GameItemSelect = "gameitem_select";

	/// <summary>
	/// Single fire_ keys for rocket, bomb, star and raygun pair with shake_ keys for bomb, rocket
	/// and star; raygun has no shake key here.
	/// </summary>
	public const string FireRocket = "fire_rocket";
	public const string FireBomb = "fire_bomb";
	public const string FireStar = "fire_star";
	public const string FireRaygun = "fire_raygun";

	/// <summary>
	/// Keys naming two specials, such as fire_bomb_bomb or combine_raygun_raygun, are separate
	/// prefabs from the single fire_ keys above.
	/// </summary>
	public const string ShootLightning = "shoot_lightning";
	public const string FireBombBomb = "fire_bomb_bomb";
	public const string FireRocketBomb = "fire_rocket_bomb";
	public const string CombineRaygunRaygun = "combine_raygun_raygun";
	public const string FireRaygunRaygun = "fire_raygun_raygun";

	/// <summary>
	/// gameitem_fire_rocket_h and _v are two keys, as with BlockPool's rocket_h and rocket_v.
	/// </summary>
	public const string FireGameItemHammer = "gameitem_fire_hammer";
	public const string FireGameItemRocketH = "gameitem_fire_rocket_h";
	public const string FireGameItemRocketV = "gameitem_fire_rocket_v";

	public const string ShakeBomb = "shake_bomb";
	public const string ShakeRocket = "shake_rocket";
	public const string ShakeStar = "shake_star";

	public const string EggmoninaDieS = "eggmonina_s_die";
	public const string EggmoninaDieM = "eggmonina_m_die";
	public const string EggmoninaDieL = "eggmonina_l_die";
	/// <summary>
	/// REggmoninaRemove01 and 02 use reggmonina keys but load rockegg_remove files, just as the
	/// reggmonina blocks in BlockPool load rockegg.
	/// </summary>
	public const string REggmoninaRemove01 = "reggmonina_remove01";
	public const string REggmoninaRemove02 = "reggmonina_remove02";

	public const string UFOAttack = "ufo_attack";
	public const string UFORemove = "ufo_remove";

	public const string HitL = "eggmonina_l_hit";
	public const string HitM = "eggmonina_m_hit";
	/// <summary>
	/// Hit has no size in its name, yet its key is the small variant eggmonina_s_hit, beside HitL
	/// and HitM.
	/// </summary>
	public const string Hit = "eggmonina_s_hit";

	/// <summary>
	/// JellroDie01 and JellroDie02 are two keys with two prefabs, while jellrot has one die key.
	/// </summary>
	public const string JellrotDie = "jellrot_die";
	public const string JellroDie01 = "jellro_die01";
	public const string JellroDie02 = "jellro_die02";

	/// <summary>
	/// Bubble and paint each have numbered removal keys 01 and 02; the other obstacles here have
	/// one each.
	/// </summary>
	public const string BubbleRemove01 = "bubble_remove01";
	public const string BubbleRemove02 = "bubble_remove02";
	public const string DustRemove = "dust_remove";
	/// <summary>
	/// FlubberRemove's key flubber_remove goes with BlockPool's sticky key, whose file is flubber.
	/// </summary>
	public const string FlubberRemove = "flubber_remove";
	public const string IceRemove = "ice_remove";
	public const string RockRemove = "rock_remove";
	/// <summary>
	/// WallRemove's key is pipe_remove, and its file is pipe_remove too; neither uses the word
	/// wall.
	/// </summary>
	public const string WallRemove = "pipe_remove";
	public const string WoodboxRemove = "woodbox_remove";
	public const string CapsuleRemove = "capsule_remove";
	public const string GemstoneRemove = "gemstone_remove";
	public const string SteelBallRemove = "steelball_remove";
	public const string PaintRemove01 = "paint_remove01";
	public const string PaintRemove02 = "paint_remove02";
	public const string DoorRemove = "door_remove";

	public const string HandleRemove = "handle_remove";
	/// <summary>
	/// HandleRemove loads handle_remove01_01, HandlePipeRemove's key h_pipe_remove1 loads
	/// handle_remove01_02, and HandlePipeRemoveAll's key h_pipe_remove2 loads handle_remove02.
	/// </summary>
	public const string HandlePipeRemove = "h_pipe_remove1";
	public const string HandlePipeRemoveAll = "h_pipe_remove2";

	/// <summary>
	/// Bulb box removal keys run from 03 down to 01; the number in each constant equals the number
	/// in its key and file.
	/// </summary>
	public const string BulbBoxRemove03 = "bulbbox_remove03";
	public const string BulbBoxRemove02 = "bulbbox_remove02";
	public const string BulbBoxRemove01 = "bulbbox_remove01";
	public const string BulbTail = "bulb_tail";

	/// <summary>
	/// DropMark's key is registered from the board folder rather than an effect folder.
	/// </summary>
	public const string DropMark = "drop_mark";

	/// <summary>
	/// The SoltelioChance constants map to the oddrymode key prefix, and SoltelioItemCreate maps to
	/// item_change. These do not follow the oddryball prefix used by the other constants here.
	/// </summary>
	public const string SoltelioBallCrack = "oddryball_remove";
	public const string SoltelioBallAura = "oddryball_energy_aura";
	public const string SoltelioBallEnergy = "oddryball_energy";
	public const string SoltelioBoardChange = "oddryball_board_change";
    public const string SoltelioChance = "oddrymode_questionmark";
    public const string SoltelioChance2 = "oddrymode_obstaclemark";
    public const string SoltelioItemCreate = "item_change";

	public const string Hint = "hint";
	public const string Hint1x1 = "hint_1x1";
    public const string FlowGuide = "flow_guide";
    public const string MoveBonus = "move_bonus";

    // ItemGenerator
    public const string GeneratorStar = "generator_star";
    public const string GeneratorRocket = "generator_rocket";
    public const string GeneratorBomb = "generator_bomb";
    public const string GeneratorRaygun = "generator_raygun";
    public const string GeneratorCarrot = "generator_carrot";
    public const string GeneratorDust = "generator_dust";
    public const string GeneratorGemstone = "generator_gemstone";
    public const string GeneratorUFO = "generator_ufo";
    public const string GeneratorCapsule = "generator_capsule";
    public const string GeneratorSteelBall = "generator_steelball";
    public const string GeneratorPaint = "generator_paint";

	/// <summary>
	/// Score keys reuse the b, g, p, r, v, w suffixes; the constant names pair them as Blue, Green,
	/// Pink, Violet, Red and White.
	/// </summary>
	public const string ScoreBlue = "score_b";
	public const string ScoreGreen = "score_g";
	public const string ScorePink = "score_p";
	public const string ScoreViolet = "score_v";
	public const string ScoreRed = "score_r";
	public const string ScoreWhite = "score_w";

	public const string BonusTime = "bonustime";

	/// <summary>
	/// EmptySprite's key empty_sp loads prefabs/emptySprite, outside the ingame and effect folders.
	/// </summary>
	public const string EmptySprite = "empty_sp";

	// ChristmasGift
	public const string ChristmasGiftHit3 = "christmasgift_remove03";
	/// <summary>
	/// Hit3 to Hit1 map to remove03 to remove01, so each constant's digit equals its key's digit;
	/// ChristmasGiftCover has no number.
	/// </summary>
	public const string ChristmasGiftHit2 = "christmasgift_remove02";
	public const string ChristmasGiftHit1 = "christmasgift_remove01";
	public const string ChristmasGiftCover = "christmasgift_cover";
}

public class EffectPool : ObjectPool
{
    /// <summary>
    /// Separate from BlockPool._instance, so both pools can be kept at once; null until an
    /// EffectPool wakes.
    /// </summary>
    static private EffectPool _instance;
    static public EffectPool Instance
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
            // Destroy removes the whole GameObject, so an EffectPool duplicate placed on the same
            // object as the kept BlockPool would take that BlockPool with it.
            Destroy(gameObject);
            return;
        }
        // Only the kept instance reaches this subscription, so duplicates that destroy themselves
        // leave no handler behind.
        Application.lowMemory += OnLowMemory;
    }

    void OnLowMemory()
    {
        // Handles low memory for effect prefabs alone; BlockPool subscribes its own handler to the
        // same Unity event.
        ReleaseUnusingAll();
    }

    public override void Init()
    {
        // Guards against a second Init: _inited is inherited and not set here, so once it is true
        // nothing below runs, base.Init included.
        if (_inited == true)
        {
            return;
        }

		// Each first argument is a key that must match an EffectPoolID value for that constant to
		// resolve; bonustime and drop_mark do.
		AddPrefab("bonustime", "prefabs/ingame/bonustime");

        AddPrefab("drop_mark", "prefabs/ingame/board/drop_mark");

        // Generator keys equal their file names under itemgenerator/block, one per Generator
        // constant, eleven in all.
        AddPrefab("generator_star", "prefabs/ingame/board/itemgenerator/block/generator_star");
        AddPrefab("generator_rocket", "prefabs/ingame/board/itemgenerator/block/generator_rocket");
        AddPrefab("generator_bomb", "prefabs/ingame/board/itemgenerator/block/generator_bomb");
        AddPrefab("generator_raygun", "prefabs/ingame/board/itemgenerator/block/generator_raygun");
        AddPrefab("generator_carrot", "prefabs/ingame/board/itemgenerator/block/generator_carrot");
        AddPrefab("generator_dust", "prefabs/ingame/board/itemgenerator/block/generator_dust");
        AddPrefab("generator_gemstone", "prefabs/ingame/board/itemgenerator/block/generator_gemstone");
        AddPrefab("generator_ufo", "prefabs/ingame/board/itemgenerator/block/generator_ufo");
        AddPrefab("generator_capsule", "prefabs/ingame/board/itemgenerator/block/generator_capsule");
        AddPrefab("generator_steelball", "prefabs/ingame/board/itemgenerator/block/generator_steelball");
        AddPrefab("generator_paint", "prefabs/ingame/board/itemgenerator/block/generator_paint");
        
        // shake_block_ keys have no EffectPoolID constant, unlike shake_bomb, shake_rocket and
        // shake_star below.
        AddPrefab("shake_block_b", "prefabs/ingame/normal/effect/shake_block_b");
        AddPrefab("shake_block_g", "prefabs/ingame/normal/effect/shake_block_g");
        AddPrefab("shake_block_p", "prefabs/ingame/normal/effect/shake_block_p");
        AddPrefab("shake_block_r", "prefabs/ingame/normal/effect/shake_block_r");
        AddPrefab("shake_block_v", "prefabs/ingame/normal/effect/shake_block_v");
        AddPrefab("shake_block_w", "prefabs/ingame/normal/effect/shake_block_w");
        AddPrefab("score_b", "prefabs/ingame/effect/score_b");
        AddPrefab("score_g", "prefabs/ingame/effect/score_g");
        AddPrefab("score_p", "prefabs/ingame/effect/score_p");
        AddPrefab("score_r", "prefabs/ingame/effect/score_r");
        AddPrefab("score_v", "prefabs/ingame/effect/score_v");
        AddPrefab("score_w", "prefabs/ingame/effect/score_w");

		AddPrefab("effect_block_match", "prefabs/effect/effect_block_match");
		AddPrefab("effect_block_match_b", "prefabs/effect/effect_block_match_b");
		AddPrefab("effect_block_match_g", "prefabs/effect/effect_block_match_g");
		AddPrefab("effect_block_match_p", "prefabs/effect/effect_block_match_p");
		AddPrefab("effect_block_match_r", "prefabs/effect/effect_block_match_r");
		AddPrefab("effect_block_match_v", "prefabs/effect/effect_block_match_v");
		AddPrefab("effect_block_match_w", "prefabs/effect/effect_block_match_w");
		AddPrefab("effect_item_create", "prefabs/effect/effect_item_create");
		AddPrefab("effect_move", "prefabs/effect/effect_move");

        // The fire_ and shake_ keys for specials share prefabs/ingame/special/effect with the
        // gameitem_fire_ keys.
        AddPrefab("fire_bomb_bomb", "prefabs/ingame/special/effect/fire_bomb_bomb");
        AddPrefab("fire_raygun_raygun", "prefabs/ingame/special/effect/fire_raygun_raygun");
        AddPrefab("fire_rocket_bomb", "prefabs/ingame/special/effect/fire_rocket_bomb");
		AddPrefab("combine_raygun_raygun", "prefabs/ingame/special/effect/combine_raygun_raygun");
		AddPrefab("gameitem_fire_hammer", "prefabs/ingame/special/effect/gameitem_fire_hammer");
		AddPrefab("gameitem_fire_rocket_h", "prefabs/ingame/special/effect/gameitem_fire_rocket_h");
		AddPrefab("gameitem_fire_rocket_v", "prefabs/ingame/special/effect/gameitem_fire_rocket_v");
        AddPrefab("shake_bomb", "prefabs/ingame/special/effect/shake_bomb");
        AddPrefab("shake_rocket", "prefabs/ingame/special/effect/shake_rocket");
        AddPrefab("shake_star", "prefabs/ingame/special/effect/shake_star");
        AddPrefab("fire_bomb", "prefabs/ingame/special/effect/fire_bomb");
        AddPrefab("fire_raygun", "prefabs/ingame/special/effect/fire_raygun");
        AddPrefab("fire_rocket", "prefabs/ingame/special/effect/fire_rocket");
        AddPrefab("fire_star", "prefabs/ingame/special/effect/fire_star");
		AddPrefab("shoot_lightning", "prefabs/ingame/special/effect/shoot_lightning");

        // eggmonina die and hit keys come in s, m and l, each with its own prefab.
        AddPrefab("eggmonina_s_die", "prefabs/ingame/object/monster/effect/eggmonina_s_die");
        AddPrefab("eggmonina_m_die", "prefabs/ingame/object/monster/effect/eggmonina_m_die");
        AddPrefab("eggmonina_l_die", "prefabs/ingame/object/monster/effect/eggmonina_l_die");
        AddPrefab("eggmonina_s_hit", "prefabs/ingame/object/monster/effect/eggmonina_s_hit");
        AddPrefab("eggmonina_m_hit", "prefabs/ingame/object/monster/effect/eggmonina_m_hit");
        AddPrefab("eggmonina_l_hit", "prefabs/ingame/object/monster/effect/eggmonina_l_hit");

        AddPrefab("reggmonina_remove01", "prefabs/ingame/object/obstacle/effect/rockegg_remove01");
        AddPrefab("reggmonina_remove02", "prefabs/ingame/object/obstacle/effect/rockegg_remove02");

        AddPrefab("ufo_remove", "prefabs/ingame/object/monster/effect/ufo_remove");
        AddPrefab("ufo_attack", "prefabs/ingame/object/monster/effect/ufo_attack");

        AddPrefab("jellrot_die", "prefabs/ingame/object/monster/effect/jellrot_die");
        AddPrefab("jellro_die01", "prefabs/ingame/object/monster/effect/jellro_die01");
        AddPrefab("jellro_die02", "prefabs/ingame/object/monster/effect/jellro_die02");

        // The six leon_ die keys use the same b, g, p, r, v, w suffixes as blocks and have no
        // EffectPoolID constant.
        AddPrefab("leon_b_die", "prefabs/ingame/object/monster/effect/leon_b_die");
        AddPrefab("leon_g_die", "prefabs/ingame/object/monster/effect/leon_g_die");
        AddPrefab("leon_p_die", "prefabs/ingame/object/monster/effect/leon_p_die");
        AddPrefab("leon_r_die", "prefabs/ingame/object/monster/effect/leon_r_die");
        AddPrefab("leon_v_die", "prefabs/ingame/object/monster/effect/leon_v_die");
        AddPrefab("leon_w_die", "prefabs/ingame/object/monster/effect/leon_w_die");

        AddPrefab("bubble_remove01", "prefabs/ingame/object/obstacle/effect/bubble_remove01");
        AddPrefab("bubble_remove02", "prefabs/ingame/object/obstacle/effect/bubble_remove02");
        AddPrefab("dust_remove", "prefabs/ingame/object/obstacle/effect/dust_remove");
        AddPrefab("flubber_remove", "prefabs/ingame/object/obstacle/effect/flubber_remove");
        AddPrefab("ice_remove", "prefabs/ingame/object/obstacle/effect/ice_remove");
        AddPrefab("rock_remove", "prefabs/ingame/object/obstacle/effect/rock_remove");
        AddPrefab("pipe_remove", "prefabs/ingame/object/obstacle/effect/pipe_remove");
        AddPrefab("woodbox_remove", "prefabs/ingame/object/obstacle/effect/woodbox_remove");
        AddPrefab("capsule_remove", "prefabs/ingame/object/obstacle/effect/capsule_remove");
        AddPrefab("gemstone_remove", "prefabs/ingame/object/obstacle/effect/gemstone_remove");
        AddPrefab("steelball_remove", "prefabs/ingame/object/obstacle/effect/steelball_remove");
        AddPrefab("paint_remove01", "prefabs/ingame/object/obstacle/effect/paint_remove01");
        AddPrefab("paint_remove02", "prefabs/ingame/object/obstacle/effect/paint_remove02");
        AddPrefab("door_remove", "prefabs/ingame/object/obstacle/effect/door_remove");

        AddPrefab("handle_remove", "prefabs/ingame/object/obstacle/effect/handle_remove01_01");
        AddPrefab("h_pipe_remove1", "prefabs/ingame/object/obstacle/effect/handle_remove01_02");
        AddPrefab("h_pipe_remove2", "prefabs/ingame/object/obstacle/effect/handle_remove02");

        AddPrefab("bulbbox_remove03", "prefabs/ingame/object/obstacle/effect/bulbbox_remove03");
        AddPrefab("bulbbox_remove02", "prefabs/ingame/object/obstacle/effect/bulbbox_remove02");
        AddPrefab("bulbbox_remove01", "prefabs/ingame/object/obstacle/effect/bulbbox_remove01");
        AddPrefab("bulb_tail", "prefabs/ingame/object/obstacle/effect/bulb_tail");

        // The oddrymode and item_change keys load from the same mode/effect folder as the
        // oddryball ones, which is where the SoltelioChance and SoltelioItemCreate constants
        // point.
        AddPrefab("oddryball_board_change", "prefabs/ingame/object/mode/effect/oddryball_board_change");
        AddPrefab("oddryball_energy", "prefabs/ingame/object/mode/effect/oddryball_energy");
        AddPrefab("oddryball_energy_aura", "prefabs/ingame/object/mode/effect/oddryball_energy_aura");
        AddPrefab("oddryball_remove", "prefabs/ingame/object/mode/effect/oddryball_remove");
        AddPrefab("oddrymode_obstaclemark", "prefabs/ingame/object/mode/effect/oddrymode_obstaclemark");
        AddPrefab("oddrymode_questionmark", "prefabs/ingame/object/mode/effect/oddrymode_questionmark");
        AddPrefab("item_change", "prefabs/ingame/object/mode/effect/item_change");

        // hint, hint_1x1, move_bonus and flow_guide share prefabs/ingame/effect with the score
        // keys.
        AddPrefab("hint", "prefabs/ingame/effect/hint");
        AddPrefab("hint_1x1", "prefabs/ingame/effect/hint_1x1");
        AddPrefab("move_bonus", "prefabs/ingame/effect/move_bonus");
        AddPrefab("flow_guide", "prefabs/ingame/effect/flow_guide");

        AddPrefab("gameitem_select", "prefabs/ui/effect/gameitem_select");

		AddPrefab("empty_sp", "prefabs/emptySprite");

		// ChristmasGift
		AddPrefab("christmasgift_remove03", "prefabs/christmas/prefabs/ingame/effect/christmasgift_remove03");
		// Gift effects load from prefabs/christmas like the gift blocks in BlockPool, registered
		// from 03 down to 01, then the cover.
		AddPrefab("christmasgift_remove02", "prefabs/christmas/prefabs/ingame/effect/christmasgift_remove02");
		AddPrefab("christmasgift_remove01", "prefabs/christmas/prefabs/ingame/effect/christmasgift_remove01");
		AddPrefab("christmasgift_cover", "prefabs/christmas/prefabs/ingame/effect/christmasgift_cover");

        // Called once all keys in this method are added, on the first call that finds _inited
        // false.
        base.Init();
    }
}
