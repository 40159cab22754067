using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// TEMPORARY probe (ingame2): opens each level, plays matches, prints exceptions and goals.
[Collection("game")]
public class IngameProbe
{
	readonly GameFixture _game;
	readonly ITestOutputHelper _out;
	public IngameProbe(GameFixture game, ITestOutputHelper o) { _game = game; _out = o; }

	[Theory]
	[InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)] [InlineData(8)]
	public void Probe(int level)
	{
		_game.ToLobby();
		UserInfo.Instance.Level = level;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		_game.ToLobby();
		LevelPlayTests.StartLevel();
		var m = GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>();
		_out.WriteLine("level " + m.Level + " goal " + string.Join(",", m.ActivePage.Goal.Data.Select(p => p.Key + "=" + p.Value)));
		for (int i = 0; i < 12 && !m.EndedGame; i++)
		{
			var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
			if (a == null) { _out.WriteLine("no swap"); Engine.Run(3f); continue; }
			Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
			Engine.Run(3f);
		}
		_out.WriteLine("after: moves " + Session.Instance.moves + " goal " + string.Join(",", m.ActivePage.Goal.Data.Select(p => p.Key + "=" + p.Value)));
		foreach (var e in Engine.Exceptions.Take(6)) _out.WriteLine(e.ToString().Substring(0, Math.Min(1500, e.ToString().Length)));
		_out.WriteLine("exceptions: " + Engine.Exceptions.Count);
	}
}
