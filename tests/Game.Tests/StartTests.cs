/*
 * Drives the game to the lobby, then checks that the resource popup shows the saved coins and
 * lives and that no exceptions occurred.
 */
using UnityEngine;
using Xunit;

[Collection("game")]
public class StartTests
{
	readonly GameFixture _game;
	public StartTests(GameFixture game) { _game = game; }

	[Fact]
	public void StartReachesLobbyWithSavedCoinsAndLives()
	{
		_game.ToLobby();
		string screen = Engine.Dump("popups/resourceui");
		// The n0 format adds group separators, so 12345 shows as 12,345.
		Assert.Contains("\"" + UserInfo.Instance.Coin.ToString("n0") + "\"", screen);
		Assert.Contains("\"" + UserInfo.Instance.Life + "\"", screen);
		Assert.Contains("btnPlay", Engine.Dump("lobby"));
		Assert.Empty(Engine.Exceptions);
	}
}
