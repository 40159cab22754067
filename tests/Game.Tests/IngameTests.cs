using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The in-game features of levels 3-12 (Game/Resources/levels): special blocks, hints and no
/// moves, obstacles, monsters, collectibles and their goals, the clock of a time level, in-game
/// boosters and start items, soltelio balls, the booster unlock, two pages and carrots.
/// </summary>
[Collection("game")]
public class IngameTests
{
	readonly GameFixture _game;
	public IngameTests(GameFixture game) { _game = game; }

	static GameManager Manager => GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();
	static Page Page => Manager.ActivePage;

	/// <summary>
	/// Opens the level from the lobby's Play and the start popup's Play.
	/// </summary>
	static void Open(int level)
	{
		UserInfo.Instance.Level = level;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		Assert.True(Engine.Click("lobby/btnPlay"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		Assert.True(Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null && Manager.StartedGame, 20f));
		Engine.Run(3f);
	}

	static NormalBlock.ColorType[,] Colors()
	{
		var grid = new NormalBlock.ColorType[Page.COL_COUNT, Page.ROW_COUNT];
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				grid[c, r] = Page.GetBlock(c, r) is NormalBlock n && n.CanMove() && (!(n.Over is IMatchableBlock m) || m.CanMatch())
					? n.Color : Page.GetBlock(c, r) is Leon l && l.CanMatch() ? l.CurrentColor : NormalBlock.ColorType.None;
		return grid;
	}

	static IEnumerable<Position> Run(NormalBlock.ColorType[,] g, int c, int r)
	{
		var k = g[c, r];
		var h = new List<Position> { new Position(c, r) };
		var v = new List<Position> { new Position(c, r) };
		for (int i = c - 1; i >= 1 && g[i, r] == k; i--) h.Add(new Position(i, r));
		for (int i = c + 1; i <= 10 && g[i, r] == k; i++) h.Add(new Position(i, r));
		for (int i = r - 1; i >= 1 && g[c, i] == k; i--) v.Add(new Position(c, i));
		for (int i = r + 1; i <= 11 && g[c, i] == k; i++) v.Add(new Position(c, i));
		return (h.Count >= 3 ? h : new List<Position>()).Concat(v.Count >= 3 ? v : new List<Position>());
	}

	/// <summary>
	/// A matching swap whose cleared cells hold or touch a block the predicate picks (the
	/// cell's block, its cover or, unless onCell, a neighbour).
	/// </summary>
	static (Block, Block) SwapNear(Func<Block, bool> target, HashSet<(Block, Block)> refused = null, bool onCell = false)
	{
		var g = Colors();
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				foreach (var (dc, dr) in new[] { (1, 0), (0, 1) })
				{
					int c2 = c + dc, r2 = r + dr;
					// A covered block still matches in place but cannot be swapped.
					if (c2 > 10 || r2 > 11 || Page.GetBlock(c, r)?.Over != null || Page.GetBlock(c2, r2)?.Over != null) continue;
					if (g[c, r] == NormalBlock.ColorType.None || g[c2, r2] == NormalBlock.ColorType.None || g[c, r] == g[c2, r2]) continue;
					(g[c, r], g[c2, r2]) = (g[c2, r2], g[c, r]);
					var cells = Run(g, c, r).Concat(Run(g, c2, r2)).ToList();
					(g[c, r], g[c2, r2]) = (g[c2, r2], g[c, r]);
					foreach (var p in cells)
						foreach (var d in new[] { new Position(0, 0), new Position(1, 0), new Position(-1, 0), new Position(0, 1), new Position(0, -1) }.Take(onCell ? 1 : 5))
						{
							Block b = Page.GetBlock(p + d);
							var pair = (Page.GetBlock(c, r), Page.GetBlock(c2, r2));
							if (b != null && (target(b) || b.Over != null && target(b.Over)) && (refused == null || !refused.Contains(pair)))
								return pair;
						}
				}
		return (null, null);
	}

	// The pool keeps blocks by TypeID, so a repainted block takes its colour's id.
	static void Paint(int c, int r, NormalBlock.ColorType k)
	{
		var n = (NormalBlock)Page.GetBlock(c, r);
		n.Color = k;
		n.TypeID = NormalBlock.ToID(k);
	}

	static void Swap(Block a, Block b, float wait = 3f)
	{
		Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
		Engine.Run(wait);
	}

	/// <summary>
	/// Plays swaps that hit the target until the goal id has gone down by at least one.
	/// </summary>
	static void PlayTowards(string goalId, Func<Block, bool> target, int tries = 10)
	{
		int start = Page.Goal.Get(goalId);
		// Some blocks only look matchable from outside (under a monster's slime, say): a swap the
		// board undoes is not tried again.
		var refused = new HashSet<(Block, Block)>();
		for (int i = 0; i < tries && Page.Goal.Get(goalId) == start && !Manager.EndedGame; i++)
		{
			var (a, b) = SwapNear(target, refused);
			if (a == null) (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			int moves = Session.Instance.moves;
			Swap(a, b);
			if (moves == Session.Instance.moves) refused.Add((a, b));
		}
		Assert.True(Page.Goal.Get(goalId) < start, goalId + " did not count down");
	}

	static int GoalShown(string goalId) =>
		GameObject.Find("GameRootObject/ui/topui/topbg/board/masking/goalIcon_" + goalId).GetComponent<GoalIcon>().GoalCount;

	[Fact]
	public void CoversAndBlockersBreakAndCountTowardsTheGoal()
	{
		_game.ToLobby();
		Open(3);
		// A covered block stays under its cover: a swap that would match is refused and costs no move.
		var g = new NormalBlock.ColorType[Page.COL_COUNT, Page.ROW_COUNT];
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				g[c, r] = Page.GetBlock(c, r) is NormalBlock n ? n.Color : NormalBlock.ColorType.None;
		Block covered = null;
		Position to = new Position(0, 0);
		for (int c = 2; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				if (Page.GetBlock(c, r)?.Over != null && Page.GetBlock(c - 1, r) is NormalBlock o && o.Over == null && g[c, r] != NormalBlock.ColorType.None)
				{
					(g[c, r], g[c - 1, r]) = (g[c - 1, r], g[c, r]);
					if (Run(g, c - 1, r).Any()) (covered, to) = (Page.GetBlock(c, r), new Position(c - 1, r));
					(g[c, r], g[c - 1, r]) = (g[c - 1, r], g[c, r]);
				}
		Position at = covered.Position;
		int moves = Session.Instance.moves;
		Swap(covered, Page.GetBlock(to));
		Assert.Same(covered, Page.GetBlock(at));
		Assert.Equal(moves, Session.Instance.moves);
		PlayTowards("ice", b => b is Ice);
		PlayTowards("woodbox", b => b is WoodBox);
		Engine.Run(2f);
		Assert.Equal(Page.Goal.Get("ice"), GoalShown("ice"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void ASquareTakesNoCellFromACornerThatFailed()
	{
		_game.ToLobby();
		Open(1);
		// No line or square anywhere, then red cells where a swap of (6,2) and (6,3) makes a square
		// beside a line; the red at (8,3) lies in neither.
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				Paint(c, r, (NormalBlock.ColorType)((c + r) % 3 + 1));
		foreach (var (c, r) in new[] { (6, 1), (7, 1), (6, 3), (7, 2), (8, 2), (8, 3) })
			Paint(c, r, NormalBlock.ColorType.Red);
		Block kept = Page.GetBlock(8, 3);
		Swap(Page.GetBlock(6, 2), Page.GetBlock(6, 3), 1f);
		// It only drops into the cell cleared below it.
		Assert.Same(kept, Page.GetBlock(8, 2));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void TwoPagesShowPageTwosGoalsWhenItStartsShareTheMovesAndEndAfterBoth()
	{
		_game.ToLobby();
		Open(11);
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.Red, () => Manager.ActivePageIdx == 1, 20);
		Engine.Run(1f);
		Assert.Equal(Page.Goal.Get("block_b"), GoalShown("block_b"));
		Assert.Null(GameObject.Find("GameRootObject/ui/topui/topbg/board/masking/goalIcon_block_r"));
		Assert.True(Session.Instance.moves < Manager.LevelConfig.moves);
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.Blue, () => Manager.EndedGame, 30);
		Assert.True(Manager.GoalCompleted);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void CarrotsDropToTheExitAndCountTowardsTheCarrotGoal()
	{
		_game.ToLobby();
		Open(12);
		// A swap clears under a carrot, else a special goes off, else any match; makers add the next carrot.
		Func<Block, bool> underCarrot = b => global::Page.IsInBoard(b.Position)
			&& Enumerable.Range(b.Position.row + 1, 11 - b.Position.row).Any(r => Page.GetBlock(b.Position.col, r) is Carrot);
		for (int i = 0; i < 30 && !Manager.EndedGame; i++)
		{
			var (a, b) = SwapNear(underCarrot, null, true);
			Block sp = Enumerable.Range(1, 10).SelectMany(c => Enumerable.Range(7, 5), Page.GetBlock).FirstOrDefault(x => x is SpecialBlock);
			if (a == null && sp != null) (a, b) = (sp, Page.GetBlock(sp.Position + new Position(sp.Position.col < 10 ? 1 : -1, 0)));
			if (a == null) (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			Swap(a, b);
		}
		Assert.True(Engine.RunUntil(() => Manager.GoalCompleted, 10f));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void DoorsFansBulbsAndHandlesCountTheirGoals()
	{
		_game.ToLobby();
		Open(4);
		// Enough moves to play the level to its ending.
		Session.Instance.moves = 200;
		PlayTowards("door", b => b is Door, 15);
		PlayTowards("carrot_can", b => b is Fan, 15);
		PlayTowards("handle", b => b is HandleObstacle, 15);
		// Played on to its ending, bulbs included, level 5 opens.
		Func<Block, bool> goals = b => Page.Goal.Get("door") > 0 && b is Door || Page.Goal.Get("bulb") > 0 && (b is BulbBox || b is Bulb)
			|| Page.Goal.Get("handle") > 0 && b is HandleObstacle;
		var refused = new HashSet<(Block, Block)>();
		for (int i = 0; i < 150 && !Manager.EndedGame; i++)
		{
			// Specials made on the way are set off (swapped with a neighbour) before they clog the board.
			Block a = Enumerable.Range(0, 110).Select(k => Page.GetBlock(k / 11 + 1, k % 11 + 1)).OfType<SpecialBlock>().FirstOrDefault(x => x.CanMove());
			Block b = a == null ? null : Page.GetBlock(a.Position + new Position(0, a.Position.row > 1 ? -1 : 1));
			if (a == null || refused.Contains((a, b))) (a, b) = SwapNear(goals, refused);
			if (a == null) (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			int moves = Session.Instance.moves;
			Swap(a, b);
			if (moves == Session.Instance.moves) refused.Add((a, b));
		}
		Assert.True(Manager.EndedGame, string.Join(",", Page.Goal.Data.Select(k => k.Key + "=" + k.Value)) + " moves " + Session.Instance.moves);
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby", 120f));
		Assert.Equal(5, UserInfo.Instance.Level);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void MonstersAreHitBySideAttacksAndCount()
	{
		_game.ToLobby();
		Open(5);
		PlayTowards("eggmonina_s", b => b is EggmoninaS, 20);
		// The leon takes a colour from its list and goes when matched in it (twice: it has two lives).
		Leon leon = Enumerable.Range(1, 110).Select(i => Page.GetBlock((i - 1) / 11 + 1, (i - 1) % 11 + 1)).OfType<Leon>().First();
		Assert.NotEqual(NormalBlock.ColorType.None, leon.CurrentColor);
		for (int i = 0; i < 10 && leon.Life > 0; i++)
		{
			var (a, b) = SwapNear(x => x == leon);
			Swap(a, b);
		}
		Assert.Equal(0, leon.Life);
		// The monster's slime holds the blocks it covers in their cells, as the other covers do.
		var slimed = Enumerable.Range(1, 110).Select(i => Page.GetBlock((i - 1) / 11 + 1, (i - 1) % 11 + 1)).Where(b => b?.Over is Jellrot).ToList();
		Assert.NotEmpty(slimed);
		Assert.All(slimed, b => Assert.False(b.CanMove() || b.CanDrop()));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void CollectiblesCountAndMovesBlocksGiveMoves()
	{
		_game.ToLobby();
		Open(9);
		int moves = Session.Instance.moves;
		var board = Enumerable.Range(0, 110).Select(k => Page.GetBlock(k / 11 + 1, k % 11 + 1));
		var movesBlocks = board.OfType<MovesBlock>().Select(m => (m, m.Moves)).ToList();
		var (a, b) = SwapNear(x => x is MovesBlock);
		Swap(a, b, 5f);
		// The swap's move is spent and each moves block cleared gives its moves.
		int given = movesBlocks.Where(m => !board.Contains(m.m)).Sum(m => m.Moves);
		Assert.True(given > 0);
		Assert.Equal(moves - 1 + given, Session.Instance.moves);
		PlayTowards("stardust", x => x is Paint);
		PlayTowards("carrot_seed", x => x is WoodBox);
		PlayTowards("gemstone", x => x is Gemstone, 20);
		Engine.Run(2f);
		Assert.Equal(Page.Goal.Get("stardust"), GoalShown("stardust"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void BoostersUnlockOnLevelSixAndStartItemsBecomeSpecialsThatFire()
	{
		_game.ToLobby();
		SaveHelper.Instance.Put("unlock_boosters", false, true);
		UserInfo.Instance.SetItemCount("startitem_rocket", 1);
		UserInfo.Instance.SetItemCount("startitem_bomb", 1);
		UserInfo.Instance.Level = 6;
		Assert.True(Engine.Click("lobby/btnPlay"));
		Engine.Run(4f);
		Assert.True(SaveHelper.Instance.GetBool("unlock_boosters"));
		Assert.True(Engine.Click("popups/startgame(Clone)/boostersUI/btnRocket"));
		Assert.True(Engine.Click("popups/startgame(Clone)/boostersUI/btnBomb"));
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		Assert.True(Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null && Manager.StartedGame, 20f));
		Engine.Run(3f);

		var specials = new List<SpecialBlock>();
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				if (Page.GetBlock(c, r) is SpecialBlock s) specials.Add(s);
		Assert.Equal(4, specials.Count);
		Assert.Equal(0, UserInfo.Instance.GetItemCount("startitem_rocket"));
		Assert.Equal(0, UserInfo.Instance.GetItemCount("startitem_bomb"));
		// The level start and the boosters used reach the server's log.
		var logs = _game.ServerUser.logs;
		Assert.Contains(logs, l => l.Contains("\"t\":\"sl\"") && l.Contains("\"lv\":6"));
		Assert.Contains(logs, l => l.Contains("s_rocket"));

		// A special swapped with a neighbour goes off and counts as an "item".
		SpecialBlock sp = specials[0];
		Block other = Page.GetBlock(sp.Position + new Position(sp.Position.col < 10 ? 1 : -1, 0));
		Swap(sp, other, 4f);
		Assert.True(Page.Goal.Get("item") < 30);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void EveryPairOfSpecialsCombines()
	{
		_game.ToLobby();
		SaveHelper.Instance.Put("unlock_boosters", true, true);
		Open(6);
		string[] kinds = { "rocket_h", "bomb", "star", "raygun" };
		// Test setup: a goal of specials that every pair can count on.
		Page.Goal.Data["item"] = 1000;
		for (int i = 0; i < kinds.Length; i++)
			for (int j = i; j < kinds.Length; j++)
			{
				Position a = new Position(5, 5), b = new Position(6, 5);
				// Test setup: once the board has settled, two specials are put side by side.
				bool placed = false;
				string ka = kinds[i], kb = kinds[j];
				Page.WaitTurn(() => {
					Page.ReplaceBlock(null, 0, null, 0, a, ka);
					Page.ReplaceBlock(null, 0, null, 0, b, kb);
					placed = true;
				});
				Assert.True(Engine.RunUntil(() => placed, 10f));
				Engine.Run(1f);
				Assert.IsAssignableFrom<SpecialBlock>(Page.GetBlock(a));
				int moves = Session.Instance.moves, items = Page.Goal.Get("item");
				Swap(Page.GetBlock(a), Page.GetBlock(b), 5f);
				Assert.Equal(moves - 1, Session.Instance.moves);
				// Combined, both specials are used up (and what the pair sets off counts too).
				Assert.True(Page.Goal.Get("item") <= items - 2, kinds[i] + "+" + kinds[j] + " did not combine");
			}
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void IdleShowsAHintAndABoardWithoutMovesEndsAfterThreeShuffles()
	{
		_game.ToLobby();
		Open(1);
		Engine.Run(6f);
		Assert.Contains("hint", Engine.Dump("GameRootObject/gameLayer/page0"));

		_game.ToLobby();
		Open(10);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/nomoves(Clone)") != null, 10f));
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby", 30f));
		Assert.Equal(UserInfo.MaxLife - 1, UserInfo.Instance.Life);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void TimeLevelRunsAClockThatPausesForTheBoosterShop()
	{
		_game.ToLobby();
		UserInfo.Instance.SetItemCount("gameitem_hammer", 0);
		Open(7);
		Assert.Equal(Session.LevelType.Time, Session.Instance.levelType);
		int clock = Session.Instance.moves;
		Assert.InRange(clock, 1400, 2000);
		Assert.Contains("\"01:", Engine.Dump("GameRootObject/ui/topui/move/time"));

		// No booster left: the shop opens and the clock stops until the pause is tapped away.
		Assert.True(Engine.Click("GameRootObject/ui/btnHammer"));
		Engine.Run(1f);
		Assert.NotNull(GameObject.Find("popups/buyItem(Clone)"));
		PopupManager.Instance.GetLastPopup().Close(true);
		Engine.Run(1f);
		clock = Session.Instance.moves;
		Engine.Run(3f);
		Assert.Equal(clock, Session.Instance.moves);
		Assert.True(Engine.Click("GameRootObject/ui/dimmed"));
		Engine.Run(3f);
		Assert.True(Session.Instance.moves < clock);

		// When the clock runs out the level ends as when the moves run out.
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/outOfMoves(Clone)") != null, 150f));
		Assert.Equal(0, Session.Instance.moves);
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/outOfMoves(Clone)/normal/btnClose"));
		// The lost level offers a retry: Play reloads the level in place, with a full clock.
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/startgame(Clone)") != null, 10f));
		Engine.Run(1f);
		GameManager lost = Manager;
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		Assert.True(Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null && Manager != lost && Manager.StartedGame, 20f));
		Assert.Equal("game", Common.Instance.CurrentName);
		Assert.InRange(Session.Instance.moves, 1400, 2000);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void ArmedBoosterHitsTheTappedBlockHammerOneRocketItsRow()
	{
		_game.ToLobby();
		UserInfo.Instance.SetItemCount("gameitem_hammer", 1);
		UserInfo.Instance.SetItemCount("gameitem_rocket_h", 1);
		Open(1);
		// Armed, the full-screen dim takes the tap at the block's point.
		Block target = Page.GetBlock(5, 6);
		Assert.True(Engine.Click("GameRootObject/ui/btnHammer"));
		Engine.Run(0.5f);
		Program.Drag(LevelPlayTests.Screen(target), LevelPlayTests.Screen(target));
		Engine.Run(3f);
		Assert.Equal(0, UserInfo.Instance.GetItemCount("gameitem_hammer"));
		Assert.NotSame(target, Page.GetBlock(5, 6));

		Block[] row = Enumerable.Range(1, 10).Select(c => Page.GetBlock(c, 3)).ToArray();
		Assert.True(Engine.Click("GameRootObject/ui/btnRocketH"));
		Engine.Run(0.5f);
		Program.Drag(LevelPlayTests.Screen(row[1]), LevelPlayTests.Screen(row[1]));
		Engine.Run(3f);
		Assert.Equal(0, UserInfo.Instance.GetItemCount("gameitem_rocket_h"));
		Assert.All(Enumerable.Range(1, 10), c => Assert.DoesNotContain(Page.GetBlock(c, 3), row));
		// The dim is gone and the next swap plays.
		Assert.Null(GameObject.Find("GameRootObject/ui/dimmed"));
		int moves = Session.Instance.moves;
		var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
		Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
		Engine.Run(3f);
		Assert.Equal(moves - 1, Session.Instance.moves);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void BrokenSoltelioBallsMoveTheWalkerAlongTheRing()
	{
		_game.ToLobby();
		Open(8);
		SoltelioBoard board = Manager.SoltelioBoard;
		Assert.NotNull(board);
		Func<int> lit = () => board.GetComponentsInChildren<Animator>().Count(a => a.name.Contains("_on"));
		Assert.Equal(1, lit());
		var refused = new HashSet<(Block, Block)>();
		for (int i = 0; i < 15 && lit() == 1; i++)
		{
			var (a, b) = SwapNear(x => x is SoltelioBallMaker, refused);
			int moves = Session.Instance.moves;
			Swap(a, b);
			if (moves == Session.Instance.moves) refused.Add((a, b));
		}
		Assert.True(lit() > 1, "the walker did not move");
		Assert.False(board.IsCompleted);
		Assert.Empty(Engine.Exceptions);
	}
}
