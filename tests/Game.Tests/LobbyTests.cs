/*
 * Drives the running game from the lobby through the shared "game" fixture and checks what the
 * player would see after each change to the fake server's user or data. Most tests set a server
 * field, run a login so the client takes the answer in, then reload the lobby or click through it
 * and assert which popup is shown and that Engine.Exceptions stayed empty. Because every test in
 * the collection shares one fixture, tests put server and save state back, often in finally
 * blocks.
 */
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

	/// <summary>
	/// Steps the engine until the login callback sets the flag, failing the test after five
	/// seconds, so the server's answer is applied before the caller goes on.
	/// </summary>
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
		// Set before Login so the login answer carries it.
		_game.ServerUser.ut = 3;
		try
		{
			Login();
			Assert.True(Engine.Click("lobby/btnCoinShop"));
			Engine.Run(1f);
			Assert.True(GameFixture.Shown("coinshopv2"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// Resets the type and logs in again, so later tests see the default coin shop.
			_game.ServerUser.ut = 0;
			Login();
		}
	}

	[Fact]
	public void OfferFromLoginShowsOfferButtonUntilItsEnd()
	{
		_game.ToLobby();
		_game.ServerUser.offer = IAPItemID.Coin2Off50;
		// The offer ends one hour from now, so it is still running when the lobby reloads; the
		// next assertions check that the login saved this same end time.
		_game.ServerUser.offerEnd = Util.NowUnixTimeStamp() + 3600;
		try
		{
			Login();
			GameFixture.ReloadLobby();
			Assert.Equal(_game.ServerUser.offerEnd, SaveHelper.Instance.GetLong(SaveKeys.LimitedTimeOfferEndTime));
			Assert.True(Engine.Click("lobby/btnOffer"));
			Engine.Run(2f);
			Assert.True(GameFixture.Shown("limitedTimeOffer"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			_game.ServerUser.offer = null;
			SaveHelper.Instance.Remove("ltoffer", true);
		}
	}

	[Fact]
	public void LobbyShowsBanner()
	{
		_game.ToLobby();
		GameFixture.ReloadLobby();
		Assert.True(Session.IsBannerTarget());
		Assert.True(Common.ShowedBanner);
		Assert.Contains("bannerbg", Engine.Dump("popups/overui"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void BackInLobbyShowsServerGiftAndNoLives()
	{
		_game.ToLobby();
		var gift = new GameServer.Gift { code = "svgift", title = "Sorry", desc = "For the wait" };
		gift.gifts["coin"] = 100;
		_game.ServerUser.giftBox.Add(gift);
		Login();
		// With infinite life off and a single life, leaving the started level uses it up, which is
		// why the lobby is expected to open the life shop as well as the gift.
		UserInfo.Instance.InfinityLife = 0;
		UserInfo.Instance.SetLife(1);
		LevelPlayTests.StartLevel();
		Assert.True(Engine.Click("GameRootObject/ui/settings/btnSetting"));
		Engine.Run(1f);
		Assert.True(Engine.Click("GameRootObject/ui/settings/bg/btnExit"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/quitgame(Clone)/btnQuit"));
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 20f));
		Engine.Run(3f);
		Assert.True(GameFixture.Shown("gift"));
		Assert.True(GameFixture.Shown("lifeshop"));
		// An empty gift box shows the gift was taken off the server, not only shown.
		Assert.Empty(_game.ServerUser.giftBox);
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void PrivacyAcceptRecordedAdConsent()
	{
		// The fixture's start accepted the privacy terms.
		Assert.True(SaveHelper.Instance.GetBool(SaveKeys.CONSENT));
	}

	[Fact]
	public void ClearedLevelBringsRatePopupOnceAndLaterKeepsItAway()
	{
		_game.ToLobby();
		// Without a saved rate time the popup is due; after Later, the second reload must not show
		// it again.
		SaveHelper.Instance.Remove(SaveKeys.ShowedRateTime);
		Session.Instance.clearedLevel = true;
		GameFixture.ReloadLobby();
		Assert.True(Engine.Click("popups/rate(Clone)/bg/btnLater"));
		Engine.Run(1f);
		GameFixture.ReloadLobby();
		Assert.False(GameFixture.Shown("rate"));
		Session.Instance.clearedLevel = false;
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AppBelowLowestVersionShowsUpdatePopup()
	{
		_game.ToLobby();
		_game.Server.Data.minAppVer = "9.0";
		Login();
		// Cleared right after the login answer, so the popup comes only from what the client kept;
		// the last Login refreshes it with no minimum.
		_game.Server.Data.minAppVer = null;
		GameFixture.ReloadLobby();
		Assert.True(GameFixture.Shown("appVerUp"));
		Login();
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void MaintenanceShowsItsErrorOnRequests()
	{
		_game.ToLobby();
		// Maintenance lasts an hour past the server clock; the error popup raised by that login is
		// what the dump checks.
		_game.Server.Data.maintenanceEnd = _game.Server.Clock() + 3600;
		Login();
		_game.Server.Data.maintenanceEnd = 0;
		Engine.Run(1f);
		Assert.Contains("\"Maintenance\"", Engine.Dump("popups/error(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void ClaimingLivesAtFullLivesShowsToast()
	{
		_game.ToLobby();
		MessageManager.AddMessage(Common.SoltelioFBID, Message.Type.ReceiveSendLife, true);
		// At full lives the claimed life cannot be added, so the toast with the full_life text is
		// expected instead.
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		Assert.True(Engine.Click("lobby/btnInbox"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/inbox(Clone)/bg/list/Viewport/Content/inboxItem(Clone)/btn"));
		Engine.Run(0.5f);
		Assert.Contains("\"" + MultiLang.Get("full_life") + "\"", Engine.Dump("popups"));
		// Clears and saves the messages so later tests start with an empty inbox.
		MessageManager.Messages.Clear();
		MessageManager.SaveMsgs();
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void CoinPacksAndVipOfferShowTheirPrices()
	{
		_game.ToLobby();
		Assert.True(Engine.Click("lobby/btnCoinShop"));
		Engine.Run(1f);
		string shop = Engine.Dump("popups/coinshop(Clone)");
		// Checks the packs at indexes 2, 3 and 4, each price shown as "$ " plus its realPrice.
		for (int i = 2; i < 5; i++)
			Assert.Contains("txtPrice \"$ " + IAPConfig.Instance.GetItem(IAPItemID.CoinShopIds[i]).realPrice + "\"", shop);
		PopupManager.Instance.GetLastPopup().Close(true);
		Engine.Run(1f);
		Assert.True(Engine.Click("lobby/btnVIP"));
		Engine.Run(1f);
		Assert.Contains("\"$ " + IAPConfig.Instance.GetItem(IAPItemID.VIP).realPrice + "\"", Engine.Dump("popups/vipOffer(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}
}
