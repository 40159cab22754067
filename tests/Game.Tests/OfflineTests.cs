using UnityEngine;
using Xunit;

/// <summary>
/// With the server out of reach (a phone without signal) levels still start, but nothing is sold
/// for coins: the purchase is refused with an error and takes nothing.
/// </summary>
[Collection("game")]
public class OfflineTests
{
	readonly GameFixture _game;
	public OfflineTests(GameFixture game) { _game = game; }

	[Fact]
	public void WithoutTheServerLevelsStartButCoinPurchasesAreRefused()
	{
		_game.ToLobby();
		string url = ReqManager.ServerUrl;
		// Nothing listens on port 1 of this machine.
		ReqManager.ServerUrl = "http://127.0.0.1:1/";
		try
		{
			UserInfo.Instance.SetLife(UserInfo.MaxLife);
			UserInfo.Instance.SetItemCount("gameitem_hammer", 0);
			UserInfo.Instance.Coin = 5000;
			LevelPlayTests.StartLevel();
			Assert.Equal("game", Common.Instance.CurrentName);

			Assert.True(Engine.Click("GameRootObject/ui/btnHammer"));
			Engine.Run(1f);
			Assert.True(Engine.Click("popups/buyItem(Clone)/btnBuy"));
			Engine.Run(2f);
			Assert.NotNull(GameObject.Find("popups/error(Clone)"));
			Assert.Equal(5000, UserInfo.Instance.Coin);
			Assert.Equal(0, UserInfo.Instance.GetItemCount("gameitem_hammer"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			ReqManager.ServerUrl = url;
		}
	}
}
