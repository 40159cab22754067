using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
[Collection("game")]
public class IngameProbe
{
	readonly GameFixture _game; readonly ITestOutputHelper _out;
	public IngameProbe(GameFixture game, ITestOutputHelper o) { _game = game; _out = o; }
	[Fact]
	public void Probe()
	{
		_game.ToLobby();
		UserInfo.Instance.Level = 8;
		Assert.True(Engine.Click("lobby/btnPlay")); Engine.Run(1f);
		Assert.True(Engine.Click("popups/startgame(Clone)/btnPlay"));
		Engine.RunUntil(() => GameObject.Find("GameRootObject/gameLayer") != null && GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>().StartedGame, 20f);
		Engine.Run(3f);
		var m = GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();
		var board = m.SoltelioBoard;
		for (int i = 0; i < 40 && !m.EndedGame; i++) {
			var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			if (a == null) { Engine.Run(2f); continue; }
			Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b)); Engine.Run(3f);
			_out.WriteLine($"moves {Session.Instance.moves} lit {board?.GetComponentsInChildren<Animator>().Count(x => x.name.Contains("_on"))} goal {string.Join(",", m.ActivePage.Goal.Data.Select(p => p.Key + "=" + p.Value))} exc {Engine.Exceptions.Count}");
		}
		Engine.Run(20f);
		_out.WriteLine("scene " + Common.Instance.CurrentName + " ended " + m.EndedGame);
		foreach (var e in Engine.Exceptions.Take(4)) _out.WriteLine(e.ToString());
	}
}
