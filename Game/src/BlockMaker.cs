/*
 * Spawns new blocks into the cell next to a maker, in its flow direction. Make needs that cell to
 * be empty. It first tries the next reserved block from the config, then a carrot while a carrot
 * goal remains. Otherwise it makes a weighted random pick from one of three tables: the config's
 * genItems, a uniform color table, or a color-plus-dust table used after the game ends in weekly
 * tour mode. Every spawned block goes through InitBlock, which places it with a fade-in and may
 * roll an over block on top of it.
 */
using System.Collections;
using System.Collections.Generic;
using Config;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class BlockMaker : Block
{
    public const string ID = "blockMaker";

    public bool EndedGame { get; set; }

    private Config.Block _config;

    private ItemGenerator _renderer;

    /// <summary>
    /// Setting the config also sets the unit step _flow from the flow letter; for example, flow "d"
    /// on a maker at row 5 spawns into row 4.
    /// </summary>
    public Config.Block Config
    {
        get { return _config; }
        set
        {
            _config = value;
            if (Config.flow == "d")
                _flow.row = -1;
            else if (Config.flow == "u")
                _flow.row = 1;
            else if (Config.flow == "l")
                _flow.col = -1;
            else if (Config.flow == "r")
                _flow.col = 1;
        }
    }

    /// <summary>
    /// Built once by the static constructor with every weight set to 1, so each entry is equally
    /// likely; with six colors, the Wt table's extra dust entry comes up about one time in seven.
    /// </summary>
    private static GenItem[] _endedGenItems;
    private static float _endedTotalGenRate;
    private static GenItem[] _endedGenItemsWt;
    private static float _endedTotalGenRateWt;

    static BlockMaker()
    {
        _endedGenItems = new GenItem[NormalBlock.ColorIDs.Count];
        for (var i = 0; i < NormalBlock.ColorIDs.Count; i++)
        {
            _endedGenItems[i] = new GenItem();
            _endedGenItems[i].id = NormalBlock.ColorIDs[i];
            _endedGenItems[i].genRate = 1f;
            _endedTotalGenRate += _endedGenItems[i].genRate;
        }

        _endedGenItemsWt = new GenItem[NormalBlock.ColorIDs.Count + 1];
        for (var i = 0; i < NormalBlock.ColorIDs.Count; i++)
        {
            _endedGenItemsWt[i] = new GenItem();
            _endedGenItemsWt[i].id = NormalBlock.ColorIDs[i];
            _endedGenItemsWt[i].genRate = 1f;
            _endedTotalGenRateWt += _endedGenItems[i].genRate;
        }

        var index = _endedGenItemsWt.Length - 1;
        _endedGenItemsWt[index] = new GenItem();
        _endedGenItemsWt[index].id = "dust";
        _endedGenItemsWt[index].genRate = 1f;
        _endedTotalGenRateWt += _endedGenItemsWt[index].genRate;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _renderer = null;
        _config = null;
    }

    public override bool IsBoardBlock()
    {
        return false;
    }

    /// <summary>
    /// Only drawn when showMaker is on, and any previous generator is destroyed first. The
    /// generator sits just off the maker toward the flow and is rotated to face it: no rotation for
    /// down, 180 for up, 270 for left and 90 for right.
    /// </summary>
    public void RefreshRenderer(BlockContainer c)
    {
        if (!Config.showMaker)
            return;
        if (_renderer != null)
            TransformUtil.Destroy(_renderer);
        var list = ItemGenerator.GetAvailable(Config);

        // 당근 만들기 켜져있으면 당근도 목록에 넣어준다
        if (Config.carrotGen)
            list.Add(ItemGenerator.GetAvailable("carrot"));

        if (list.Count > 0)
        {
            var gen = Common.Instance.InstantiateResource<ItemGenerator>("prefabs/ingame/board/itemgenerator/itemgeneration", transform);
            gen.Init(list);
            if (c.FlowDown)
            {
                gen.transform.localPosition = new Vector3(0, -0.2f, 0);
            }
            else if (c.FlowUp)
            {
                gen.transform.localPosition = new Vector3(0, MinVelocity, 0);
                gen.transform.localRotation = Quaternion.Euler(0, 0, 180);
            }
            else if (c.FlowLeft)
            {
                gen.transform.localPosition = new Vector3(-0.2f, 0, 0);
                gen.transform.localRotation = Quaternion.Euler(0, 0, 270);
            }
            else if (c.FlowRight)
            {
                gen.transform.localPosition = new Vector3(MinVelocity, 0, 0);
                gen.transform.localRotation = Quaternion.Euler(0, 0, 90);
            }

            _renderer = gen;
        }
    }

    protected override void Started()
    {
        base.Started();
        Fixed = true;
    }

    /// <summary>
    /// Applied once the generator has started: masked mode uses sorting order 1 and hides its mask
    /// child, while unmasked mode uses order 4 and shows it.
    /// </summary>
    public override void SetGlobalMasking(bool v)
    {
        base.SetGlobalMasking(v);
        if (_renderer != null)
            _renderer.OnStarted(() =>
            {
                _renderer.SortingOrder = v ? 1 : 4;
                TransformUtil.FindComponent<SpriteMask>(_renderer.transform, "mask").gameObject.SetActive(!v);
            });
    }

    /// <summary>
    /// The maker itself cannot be hit; attacks apply only to a block stacked over it, and the
    /// raygun check below also uses that block's general CanAttack.
    /// </summary>
    public override bool CanAttack(int attackTime = -1)
    {
        if (Over != null)
            return Over.CanAttack(attackTime);
        return false;
    }

    public override bool CanRaygunAttack(int attackTime = -1)
    {
        if (Over != null)
            return Over.CanAttack(attackTime);
        return false;
    }

    /// <summary>
    /// Creates the layered block at the target's position, links Over and Under in both directions,
    /// and fades it in the same way InitBlock does.
    /// </summary>
    private void InitOverBlock(Page page, Block target, GenItem config)
    {
        var avail = page.InitLayerBlock(config, target.Position);
        target.Over = avail;
        avail.Under = target;
        avail.OnStarted(() =>
        {
            var renders = avail.GetComponentsInChildren<Renderer>();
            var delay = Config.showMaker ? 0.1f : 0.065f;
            for (var i = 0; i < renders.Length; i++)
                if (renders[i] is SpriteRenderer)
                {
                    var ren = (SpriteRenderer)renders[i];
                    var alpha = ren.color.a;
                    ren.color = new Color(ren.color.r, ren.color.g, ren.color.b, 0);
                    ren.DOFade(alpha, MinVelocity).SetDelay(delay);
                }
        });
    }

    private void InitBlock(Page page, Block b, Position p)
    {
        b.From = this;
        page.SetBlock(p, b);
        // The drop starts at the maker's own cell and ends at the target cell.
        b.SetDropInfo(Page.GetLocalPosition(Position), page.GetLocalPosition(b));

        // 만든 블럭이 있다면 속력 줌
        var target = page.GetBlock(b.Position + _flow);
        // When the block one step further along the flow is in STATE_TRANSFORM, the new block
        // starts with 80 percent of that block's velocity.
        if (target != null)
            if (target.IsOnState(Block.STATE_TRANSFORM))
                b.Velocity = target.Velocity * 0.8f;

        var positon = Page.GetLocalPosition(Position, b.FixedZ);
        b.SetPositionWithRelative(positon);

        b.OnStarted(() =>
        {
            var renders = b.GetComponentsInChildren<Renderer>();
            // Each sprite is set transparent and fades back to its own alpha, starting after 0.1 s
            // when the maker is shown and after 0.065 s when it is hidden.
            var delay = Config.showMaker ? 0.1f : 0.065f;
            for (var i = 0; i < renders.Length; i++)
                if (renders[i] is SpriteRenderer)
                {
                    var ren = (SpriteRenderer)renders[i];
                    var alpha = ren.color.a;
                    ren.color = new Color(ren.color.r, ren.color.g, ren.color.b, 0);
                    ren.DOFade(alpha, MinVelocity).SetDelay(delay);
                }
        });

        // Over blocks are rolled against the same totalGenRate as genItems, so any weight beyond
        // the overGenItems sum means no over block. With totalGenRate 10 and over weights summing
        // to 2, roughly one spawn in five gets one.
        if (!_config.overGenOnlyNormal || b is NormalBlock)
        {
            if (_config.overGenItems != null && _config.overGenItems.Length > 0)
            {
                var r = Util.Random(0.0f, _config.totalGenRate);
                var cr = 0.0f;
                for (var i = 0; i < _config.overGenItems.Length; i++)
                {
                    cr += _config.overGenItems[i].genRate;
                    if (r <= cr)
                    {
                        InitOverBlock(page, b, _config.overGenItems[i]);
                        break;
                    }
                }
            }
        }

        EventManager.TriggerEvent(EventName.Game_AddedBlock, b);
        if (_renderer != null)
            _renderer.Play();
    }

    private bool MakeCarrot(Page page, Position p)
    {
        if (!_config.carrotGen)
            return false;
        var remaingoal = GetRemainingGoal(page, "carrot");
        // 목표치가 있어야 만듦
        if (remaingoal <= 0)
            return false;
        var carrotCount = page.BlockCounter.GetBlockCountByGoalID("carrot");
        if (carrotCount >= page.PageConfig.maxCarrot)
            return false;

        var moves = Session.Instance.moves;
        // Below 5 moves a carrot is always made, which also keeps moves 0 out of the division.
        // Otherwise the chance is the remaining goal divided by moves: 3 remaining with 12 moves
        // gives 0.25, and a remainder at least equal to moves makes it certain.
        var makeCarrot = moves < 5;
        if (!makeCarrot)
            makeCarrot = Util.Random() < remaingoal / (float)moves;
        if (makeCarrot)
        {
            InitBlock(page, page.MakeBlock("carrot"), p);
            return true;
        }

        return false;
    }

    private int GetRemainingGoal(Page page, string goalId)
    {
        var count = page.BlockCounter.GetBlockCountByGoalID(goalId);
        var goal = page.Goal.Get(goalId);
        return goal - count;
    }

    private int _reservedIdx;

    /// <summary>
    /// Hands out config.reserved entries one per call in array order, applying each entry's
    /// properties; returns false once all of them are used.
    /// </summary>
    private bool MakeReserved(Page page, Position p)
    {
        if (_config.reserved == null || _reservedIdx >= _config.reserved.Length)
            return false;

        var b = page.MakeBlock(_config.reserved[_reservedIdx].id);
        b.ApplyProperties(_config.reserved[_reservedIdx].properties);
        InitBlock(page, b, p);
        _reservedIdx++;
        return true;
    }

    public virtual void Make(Page page)
    {
        var p = Position + _flow;
        if (!page.IsEmpty(p))
            return;

        if (!EndedGame)
        {
            // 시작시 블럭 만들 고정블럭 처리
            if (MakeReserved(page, p))
                return;
            if (MakeCarrot(page, p))
                return;
        }

        if (EndedGame && Session.IsWeeklyTourMode())
        {
            // Weighted pick: r is uniform over the total, and the first entry whose running sum
            // reaches r wins. With weights 2, 1, 1 and r 2.5, cr passes 2 and stops at 3 on the
            // second entry.
            var r = Util.Random(0.0f, _endedTotalGenRateWt);
            var cr = 0.0f;
            for (var i = 0; i < _endedGenItemsWt.Length; i++)
            {
                cr += _endedGenItemsWt[i].genRate;
                if (r <= cr)
                {
                    InitBlock(page, page.MakeBlock(_endedGenItemsWt[i]), p);
                    break;
                }
            }
        }
        else if (EndedGame || Config.totalGenRate == 0)
        {
            // Reached after the game ends outside weekly tour mode, or when the config's weights
            // total 0, so such a maker still spawns uniform colors.
            var r = Util.Random(0.0f, _endedTotalGenRate);
            var cr = 0.0f;
            for (var i = 0; i < _endedGenItems.Length; i++)
            {
                cr += _endedGenItems[i].genRate;
                if (r <= cr)
                {
                    InitBlock(page, page.MakeBlock(_endedGenItems[i]), p);
                    break;
                }
            }
        }
        else
        {
            // Up to 100 attempts. A rejected gemstone, or a roll that passes every weight without
            // matching, starts the next attempt; after 100 failures nothing is made.
            for (var t = 0; t < 100; t++)
            {
                // Special: 크리스마스 이벤트 선물상자 생성 타이밍
                if (Session.ChristmasGiftTurn.Count > 0
                    && !page.EndedGame
                    && page.GameManager.Moves <= Session.ChristmasGiftTurn[0])
                {
                    // A queued gift turn is served once the game manager's moves are at or below
                    // the first queued value. Item index 0 gives the id christmasgift_01, and the
                    // turn is then removed, so each queued turn makes one gift.
                    var genItem = new GenItem();
                    var itemType = ChristmasQuest.GetItem();
                    genItem.id = "christmasgift_" + (itemType + 1).ToString("D2");
                    var christmasBlock = page.MakeBlock(genItem) as ChristmasBlock;
                    christmasBlock.ItemIdx = itemType;
                    InitBlock(page, christmasBlock, p);
                    Session.ChristmasGiftTurn.RemoveAt(0);
                    break;
                }
                else
                {
                    var r = Util.Random(0.0f, Config.totalGenRate);
                    var cr = 0.0f;
                    for (var i = 0; i < Config.genItems.Length; i++)
                    {
                        cr += Config.genItems[i].genRate;
                        if (r <= cr)
                        {
                            // Gemstones stop spawning once their goal is met; break leaves only
                            // the inner loop, so the outer loop rolls again.
                            if (Config.genItems[i].id == "gemstone" && GetRemainingGoal(page, "gemstone") <= 0)
                                break;
                            InitBlock(page, page.MakeBlock(Config.genItems[i]), p);
                            return;
                        }
                    }
                }
            }
        }
    }

    public override bool CanSetOver(string typeid, float fixedZ)
    {
        return false;
    }

    public override Dictionary<string, object> JsonData()
    {
        var data = base.JsonData();
        data.Add("reservedIdx", _reservedIdx);
        return data;
    }

    public override void FromJsonData(IDictionary data)
    {
        base.FromJsonData(data);
        _reservedIdx = JsonUtil.GetInt(data, "reservedIdx", 0);
        // A saved index at or past the end nulls the reserved list, so MakeReserved returns false
        // right away.
        if (_config.reserved != null && _reservedIdx >= _config.reserved.Length)
            _config.reserved = null;
    }

    private Position _flow = new Position();
}
