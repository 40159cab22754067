using UnityEngine;
using Xunit;

/// <summary>
/// The lobby parts set by the server's login answer or by the lobby itself, seen as the player sees them.
/// </summary>
[Collection("game")]
public class LobbyTests
{
	readonly GameFixture _game;
	public LobbyTests(GameFixture game) { _game = game; }

	static bool Shown(string id) => Engine.Dump("popups").Contains(id + "(Clone)");

	GameServer.User ServerUser => _game.Server.Data.users.Find(u => u.uid == ReqManager.Instance.UID);

	static void Login()
	{
		bool done = false;
		ReqManager.Instance.Login(ret => done = true);
		Assert.True(Engine.RunUntil(() => done, 5f));
	}

	[Fact]
	public void UserTypeFromLoginOpensSecondCoinShop()
	{
		_game.ToLobby();
		ServerUser.ut = 3;
		try
		{
			Login();
			Assert.True(Engine.Click("lobby/btnCoinShop"));
			Engine.Run(1f);
			Assert.True(Shown("coinshopv2"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			ServerUser.ut = 0;
			Login();
		}
	}
}
