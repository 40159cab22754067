using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// The Christmas event inside a level: gift boxes drop in at the turns the quest's show rates give,
/// a cleared one is collected, a win saves it into the quest, a quit warns that it is lost.
/// </summary>
[Collection("game")]
public class ChristmasTests
{
	readonly GameFixture _game;
	public ChristmasTests(GameFixture game) { _game = game; }

	static GameManager Manager => GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();

	/// <summary>
	/// Starts the level while the server runs the event. Level 1 is won in a few moves, so the first
	/// box drops with the first new blocks (ShowRate1 0); the second once 80% of the moves are spent.
	/// </summary>
	void StartLevel(string eventName, int level)
	{
		UserInfo.Instance.Level = level;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		_game.ToLobby();
		_game.Server.Data.eventName = eventName;
		_game.Server.Data.eventEndTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2 * 24 * 3600;
		ReqManager.Instance.Login();
		Assert.True(Engine.RunUntil(() => ReqManager.EventNameStr == eventName, 10f));
		_game.Server.Data.eventName = null;
		ChristmasQuest.ShowRate1 = 0;
		LevelPlayTests.StartLevel();
		ChristmasQuest.ShowRate1 = 45;
	}

	/// <summary>
	/// Plays matches next to the gift box while one is on the board, else of the given colour.
	/// </summary>
	static void Play(NormalBlock.ColorType prefer, Func<bool> done, int max)
	{
		for (int i = 0; i < max && !done(); i++)
		{
			ChristmasBlock gift = null;
			for (int c = 1; c <= 10; c++)
				for (int r = 1; r <= 11; r++)
					if (Manager.ActivePage.GetBlock(c, r) is ChristmasBlock g) gift = g;
			var (a, b) = LevelPlayTests.FindSwap(true, prefer, gift?.Position);
			Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
			Engine.Run(3f);
		}
	}

	[Fact]
	public void AGiftClearedInAWonLevelIsAddedToTheQuest()
	{
		StartLevel("noel", 1);
		Assert.Equal(new List<int> { 20, 4 }, Session.ChristmasGiftTurn);
		Play(NormalBlock.ColorType.Red, () => Manager.EndedGame, 20);
		Assert.True(Manager.GoalCompleted);
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 120f));
		Engine.Run(1f);
		Assert.Single(Session.ChristmasGiftCollected);
		Assert.True(ChristmasQuest.IsCollected(Session.ChristmasGiftCollected[0]));
		Assert.True(Engine.Click("lobby/btnChristmas"));
		Engine.Run(1f);
		Assert.Contains("1 / 17", Engine.Dump("popups/christmas(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void QuittingWithAGiftWarnsAndLosesIt()
	{
		// Level 9 (30 moves) cannot be won before the box is cleared.
		StartLevel("noel2", 9);
		Assert.Equal(new List<int> { 30, 6 }, Session.ChristmasGiftTurn);
		Play(NormalBlock.ColorType.None, () => Session.ChristmasGiftCollected.Count > 0, 25);
		int gift = Assert.Single(Session.ChristmasGiftCollected);
		Assert.True(Engine.Click("GameRootObject/ui/settings/btnSetting"));
		Engine.Run(1f);
		Assert.True(Engine.Click("GameRootObject/ui/settings/bg/btnExit"));
		Engine.Run(1f);
		Assert.Contains("big_christmasgift_" + (gift + 1).ToString("D2"), Engine.Dump("popups/christmasQuit(Clone)/icons"));
		Assert.True(Engine.Click("popups/christmasQuit(Clone)/btnQuit"));
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby", 20f));
		Assert.False(ChristmasQuest.IsCollected(gift));
		Assert.Empty(Engine.Exceptions);
	}
}
