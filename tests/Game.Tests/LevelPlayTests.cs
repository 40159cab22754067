/*
 * Drives real levels by dragging between the screen points of blocks. StartLevel opens whatever
 * level UserInfo holds; FindSwap reads the board into a colour grid, tries each neighbour swap in
 * that grid and undoes it, and PlayMatches and the other test files feed its pairs to
 * Program.Drag, waiting after each for the board to settle. The win, life and out-of-moves tests
 * build on these helpers and check what reaches the server's log.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// Plays level 1 from the lobby as a player does: Play, the start popup's Play, then drags on the
/// board.
/// </summary>
[Collection("game")]
public class LevelPlayTests
{
	readonly GameFixture _game;
	public LevelPlayTests(GameFixture game) { _game = game; }

	/// <summary>
	/// Looked up anew at each use, so after a level reloads it reads the new game's board, not the
	/// old one.
	/// </summary>
	static Page Page => GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>().ActivePage;

	/// <summary>
	/// Must be called from the lobby; the two seconds at the end let the opening board settle
	/// before anything reads it.
	/// </summary>
	internal static void StartLevel()
	{
		Assert.True(Engine.Click("lobby/btnPlay"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		Assert.True(Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null
			&& GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>().StartedGame, 20f));
		Engine.Run(2f);
	}

	/// <summary>
	/// Cells off the 10 by 11 board read as None, so the scans in InRun stop at the edges without a
	/// bounds check: column 0 or 11 gives None.
	/// </summary>
	static NormalBlock.ColorType ColorAt(NormalBlock.ColorType[,] grid, int c, int r) =>
		c < 1 || c > 10 || r < 1 || r > 11 ? NormalBlock.ColorType.None : grid[c, r];

	/// <summary>
	/// Counts the cell itself plus same-coloured cells on each side: a red at (5,2) with reds at
	/// (4,2) and (6,2) gives h = 3, a match. None never matches, so holes and fixed blocks break
	/// runs.
	/// </summary>
	static bool InRun(NormalBlock.ColorType[,] grid, int c, int r)
	{
		var k = grid[c, r];
		if (k == NormalBlock.ColorType.None) return false;
		int h = 1, v = 1;
		for (int i = c - 1; ColorAt(grid, i, r) == k; i--) h++;
		for (int i = c + 1; ColorAt(grid, i, r) == k; i++) h++;
		for (int i = r - 1; ColorAt(grid, c, i) == k; i--) v++;
		for (int i = r + 1; ColorAt(grid, c, i) == k; i++) v++;
		return h >= 3 || v >= 3;
	}

	/// <summary>
	/// The first pair of neighbouring plain blocks whose swap does (or doesn't) line up three,
	/// preferring a match of the goal's colour (or, given near, a match next to that cell).
	/// </summary>
	internal static (NormalBlock, NormalBlock) FindSwap(bool matching, NormalBlock.ColorType prefer, Position? near = null)
	{
		// Only plain blocks that can move get a colour; anything else reads as None, so it is
		// never proposed for a swap and never extends a run.
		var grid = new NormalBlock.ColorType[Page.COL_COUNT, Page.ROW_COUNT];
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				grid[c, r] = Page.GetBlock(c, r) is NormalBlock n && n.CanMove() ? n.Color : NormalBlock.ColorType.None;
		(NormalBlock, NormalBlock) found = (null, null);
		// Each cell is paired only with its right and lower neighbour, so every adjacent pair is
		// tried once.
		for (int c = 1; c <= 10; c++)
			for (int r = 1; r <= 11; r++)
				foreach (var d in new[] { (1, 0), (0, 1) })
				{
					int c2 = c + d.Item1, r2 = r + d.Item2;
					// Swapping two equal colours changes nothing, and a None cell cannot be moved,
					// so those pairs are skipped.
					if (ColorAt(grid, c2, r2) == NormalBlock.ColorType.None || grid[c, r] == NormalBlock.ColorType.None || grid[c, r] == grid[c2, r2]) continue;
					(grid[c, r], grid[c2, r2]) = (grid[c2, r2], grid[c, r]);
					// The swap is made in the grid, tested and swapped back before the next pair,
					// so the grid keeps matching the board.
					bool match = InRun(grid, c, r) || InRun(grid, c2, r2);
					// With prefer None no pair is ever preferred, since neither swapped cell reads
					// None; the first matching pair is then what comes back. With near, a block
					// moved next to that cell must land in a run.
					bool preferred = near == null ? grid[c, r] == prefer && InRun(grid, c, r) || grid[c2, r2] == prefer && InRun(grid, c2, r2)
						: Next(near.Value, c, r) && InRun(grid, c, r) || Next(near.Value, c2, r2) && InRun(grid, c2, r2);
					(grid[c, r], grid[c2, r2]) = (grid[c2, r2], grid[c, r]);
					// With matching false the first pair that makes no run is returned at once.
					if (match != matching) continue;
					var pair = ((NormalBlock)Page.GetBlock(c, r), (NormalBlock)Page.GetBlock(c2, r2));
					if (!matching || preferred) return pair;
					// The first matching pair is kept as a fallback when none is preferred; a
					// board with no match at all gives (null, null).
					if (found.Item1 == null) found = pair;
				}
		return found;
	}

	/// <summary>
	/// Neighbours only: (5,5) and (5,6) give 0 + 1 = 1, a diagonal gives 2.
	/// </summary>
	static bool Next(Position p, int c, int r) => System.Math.Abs(p.col - c) + System.Math.Abs(p.row - r) == 1;

	/// <summary>
	/// Plays matching swaps (preferring the given colour) until done, at most max of them.
	/// </summary>
	internal static void PlayMatches(NormalBlock.ColorType prefer, System.Func<bool> done, int max)
	{
		// done is checked before every swap, so an already finished goal plays nothing; the three
		// seconds let cascades end before the next board read.
		for (int i = 0; i < max && !done(); i++)
		{
			var (a, b) = FindSwap(true, prefer);
			Program.Drag(Screen(a), Screen(b));
			Engine.Run(3f);
		}
	}

	/// <summary>
	/// Program.Drag takes screen points, so each block's world position goes through the main
	/// camera.
	/// </summary>
	internal static Vector2 Screen(Block b) => Camera.main.WorldToScreenPoint(b.transform.position);

	[Fact]
	public void SwapMatchesClearsAndSpendsAMoveAndANonMatchingSwapIsUndone()
	{
		_game.ToLobby();
		StartLevel();
		int moves = Session.Instance.moves;
		string goalId = System.Linq.Enumerable.First(Page.Goal.Data.Keys, k => k.StartsWith("block_"));
		var goalColor = NormalBlock.ToColor(goalId);
		int goal = Page.Goal.Get(goalId);

		var (a, b) = FindSwap(false, NormalBlock.ColorType.None);
		Assert.NotNull(a);
		Position pa = a.Position, pb = b.Position;
		Program.Drag(Screen(a), Screen(b));
		Engine.Run(2f);
		// The refused swap is undone: the same blocks sit in their old cells and no move is spent.
		Assert.Same(a, Page.GetBlock(pa));
		Assert.Same(b, Page.GetBlock(pb));
		Assert.Equal(moves, Session.Instance.moves);

		(a, b) = FindSwap(true, goalColor);
		Assert.NotNull(a);
		Assert.True(a.Color == goalColor || b.Color == goalColor, "no swap matching the goal's colour");
		Program.Drag(Screen(a), Screen(b));
		Engine.Run(3f);
		Assert.Equal(moves - 1, Session.Instance.moves);
		// The move counter's label shows the new count as a quoted string in the dump.
		Assert.Contains("\"" + (moves - 1) + "\"", Engine.Dump("GameRootObject/ui/topui/move"));
		// A match clears at least three blocks of the goal's colour, so the goal drops by three or
		// more.
		Assert.True(Page.Goal.Get(goalId) <= goal - 3);
		Assert.Empty(Engine.Exceptions);
	}
}

[Collection("game")]
public class LevelWinTests
{
	readonly GameFixture _game;
	public LevelWinTests(GameFixture game) { _game = game; }

	[Fact]
	public void MeetingTheGoalEndsWithBonusRewardAndOpensTheNextLevel()
	{
		// Level 1 can be won in its moves.
		UserInfo.Instance.Level = 1;
		int coins = UserInfo.Instance.Coin;
		_game.ToLobby();
		LevelPlayTests.StartLevel();
		// Kept so the stop condition reads this game even as the scene changes.
		var m = GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.Red, () => m.EndedGame, 40);
		Assert.True(m.GoalCompleted);
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby", 120f));
		Engine.Run(2f);
		Assert.Equal(2, UserInfo.Instance.Level);
		Assert.True(UserInfo.Instance.Coin > coins);
		Assert.Contains(_game.ServerUser.logs,
			l => l.Contains("\"t\":\"el\"") && l.Contains("\"lv\":1"));
		Assert.Empty(Engine.Exceptions);

		// The next start reads the file: it holds the progress.
		SaveHelper.Instance.Load();
		var next = new UserInfo(false);
		next.Load();
		Assert.Equal(2, next.Level);
		Assert.Equal(UserInfo.Instance.Coin, next.Coin);
	}

	[Fact]
	public void ALifeComesBackAfterFifteenMinutesOfTheGamesClock()
	{
		_game.ToLobby();
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		UserInfo.Instance.SetLife(UserInfo.MaxLife - 1);
		// 899 seconds leaves the life still missing; two more pass 900 seconds, fifteen minutes,
		// and it comes back.
		Engine.Run(899f);
		Assert.Equal(UserInfo.MaxLife - 1, UserInfo.Instance.Life);
		Engine.Run(2f);
		Assert.Equal(UserInfo.MaxLife, UserInfo.Instance.Life);
	}
}

[Collection("game")]
public class OutOfMovesTests
{
	readonly GameFixture _game;
	public OutOfMovesTests(GameFixture game) { _game = game; }

	[Fact]
	public void RunningOutOfMovesOffersFiveMoreForCoinsThroughTheServer()
	{
		// Level 2 gives too few moves for its goal.
		UserInfo.Instance.Level = 2;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		_game.ToLobby();
		LevelPlayTests.StartLevel();
		var m = GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();
		// Plays until two moves are left, so the last two swaps can be made quickly below.
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.None, () => Session.Instance.moves == 2, 20);
		// The last two swaps come quickly, before the board settles: their turn checks run together
		// and bring one offer.
		for (int i = 0; i < 2; i++)
		{
			var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
			Engine.Run(0.5f);
		}
		Assert.Equal(0, Session.Instance.moves);
		Assert.False(m.GoalCompleted);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/outOfMoves(Clone)") != null, 10f));
		Engine.Run(1f);
		// The two turn checks bring a single popup, not two.
		Assert.Equal(1, PopupManager.Instance.GetPopupCount());

		int coins = UserInfo.Instance.Coin;
		int price = IAPConfig.Instance.GetPrice("playon");
		Assert.True(Engine.Click("popups/outOfMoves(Clone)/ad/btnBuy"));
		// Buying through the server sets the moves to 5 and takes the playon price from the coins.
		Assert.True(Engine.RunUntil(() => Session.Instance.moves == 5, 10f));
		Assert.Equal(coins - price, UserInfo.Instance.Coin);
		Assert.False(m.EndedGame);

		// The bought moves are played; when they run out, one new offer comes.
		Engine.Run(1f);
		Assert.Equal(0, PopupManager.Instance.GetPopupCount());
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.None, () => Session.Instance.moves == 0, 10);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/outOfMoves(Clone)") != null, 10f));
		Engine.Run(2f);
		Assert.Equal(1, PopupManager.Instance.GetPopupCount());
		// Closing it loses the level; its retry reloads it.
		Assert.True(Engine.Click("popups/outOfMoves(Clone)/normal/btnClose"));
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/startgame(Clone)") != null, 10f));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		// A different GameManager proves the level was reloaded, not the old game resumed.
		Assert.True(Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null
			&& GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>() != m
			&& GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>().StartedGame, 20f));
		Engine.Run(2f);

		// Quitting from the in-game settings costs a life and goes back to the lobby.
		int lives = UserInfo.Instance.Life;
		Assert.True(Engine.Click("GameRootObject/ui/settings/btnSetting"));
		Engine.Run(1f);
		Assert.True(Engine.Click("GameRootObject/ui/settings/bg/btnExit"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/quitgame(Clone)/btnQuit"));
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby", 20f));
		Assert.Equal(lives - 1, UserInfo.Instance.Life);
		// The loss, the quit and the moves bought reach the server's log.
		var logs = _game.ServerUser.logs;
		Assert.Contains(logs, l => l.Contains("\"t\":\"fl\"") && l.Contains("\"lv\":2"));
		Assert.Contains(logs, l => l.Contains("\"t\":\"ql\"") && l.Contains("\"lv\":2"));
		Assert.Contains(logs, l => l.Contains("moves5"));
		Assert.Empty(Engine.Exceptions);
	}
}
