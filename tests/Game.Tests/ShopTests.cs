/*
 * Drives the lobby and in-game popups by clicking named scene objects and advancing the engine
 * clock, then checks the player's local state (coins, lives, items, VIP, save keys) against the
 * server's record of the same user. All tests share one running game through the "game" collection
 * fixture, so each test first calls ToLobby to reset the scene, popups, exceptions and random
 * seed. Tests that change global switches or player fields put them back in finally blocks. Store
 * purchases follow two static switches on StandardPurchasingModule: while TestPurchasesSucceed is
 * false the store answers with an error; once it is true, an order popup appears and ConfirmOrder
 * accepts it. Interstitial and video counts come from engine log lines written after a saved
 * starting index.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

/// <summary>
/// Lives, settings, language, the store and coin spending, offers, VIP, gifts and the daily wheel,
/// each opened from the lobby (or the game) and clicked through as the player does.
/// </summary>
[Collection("game")]
public class ShopTests
{
	/// <summary>
	/// The shared fixture supplies ToLobby, the data folder holding save.json, and ServerUser, the
	/// server-side record that coin, gift and transaction checks compare against.
	/// </summary>
	readonly GameFixture _game;
	public ShopTests(GameFixture game) { _game = game; }

	/// <summary>
	/// The order popup a paid store purchase brings, confirmed; the server then records it.
	/// </summary>
	static void ConfirmOrder()
	{
		// RunUntil returns false if no order popup appears within five simulated seconds, so a
		// missing popup fails here rather than at the click.
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("order"), 5f));
		Engine.Run(0.5f);
		Assert.True(Engine.Click("popups/order(Clone)/btnConfirm"));
		// The two seconds give the confirmed order time to reach the server and credit the pack
		// before the caller's assertions run.
		Engine.Run(2f);
	}

	/// <summary>
	/// Resets the store switches and the paid, VIP and infinite-life fields that purchase tests
	/// change, so later tests in the shared game start as an unpaid player; callers run it in
	/// finally so it also happens after a failed assertion.
	/// </summary>
	static void ClearPurchases()
	{
		StandardPurchasingModule.TestPurchasesSucceed = false;
		StandardPurchasingModule.TestReplayReceipt = false;
		UserInfo.Instance.PaidUser = 0;
		UserInfo.Instance.VIPTime = 0;
		UserInfo.Instance.InfinityLife = 0;
	}

	[Fact]
	public void NoLivesBuysFiveForCoins()
	{
		_game.ToLobby();
		UserInfo.Instance.InfinityLife = 0;
		// With zero lives the life button opens the lifeshop popup; AdGivesThreeLives starts with
		// one life and gets the life popup with its ad button instead.
		UserInfo.Instance.SetLife(0);
		UserInfo.Instance.Coin = 5000;
		// The price is read from config rather than fixed: if life5 cost 900, both the local and
		// the server coins would have to end at 4100.
		int price = IAPConfig.Instance.GetPrice("life5");

		Assert.True(Engine.Click("lobby/btnLife"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/lifeshop(Clone)/btnBuy"));
		// Waiting for a full life count shows the purchase was granted; the further two seconds
		// let the coin update and the popup close settle.
		Assert.True(Engine.RunUntil(() => UserInfo.Instance.Life == UserInfo.MaxLife, 5f));
		Engine.Run(2f);

		Assert.Equal(5000 - price, UserInfo.Instance.Coin);
		// Checking the server copy as well catches a deduction that happened only locally.
		Assert.Equal(5000 - price, _game.ServerUser.coin);
		Assert.False(GameFixture.Shown("lifeshop"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AdGivesThreeLives()
	{
		_game.ToLobby();
		UserInfo.Instance.InfinityLife = 0;
		UserInfo.Instance.SetLife(1);

		Assert.True(Engine.Click("lobby/btnLife"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/life(Clone)/btnAd"));
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("gift"), 5f));
		Engine.Run(0.5f);
		Assert.True(Engine.Click("popups/gift(Clone)/btnConfirm"));
		Engine.Run(2f);

		// One life plus the ad's three gives four.
		Assert.Equal(4, UserInfo.Instance.Life);

		Assert.False(GameFixture.Shown("life"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void SettingsToggleSoundPushFacebookAndRestoreFindsNothing()
	{
		_game.ToLobby();
		// Starting values are kept so the end of the test can put them back; each button should
		// flip exactly one of them.
		bool music = SoundManager.Instance.MuteMusic, effect = SoundManager.Instance.MuteEffect;
		bool push = SaveHelper.Instance.GetBool("PushNotiOn", true);

		Assert.True(Engine.Click("lobby/btnSettings"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnMusic"));
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnEffect"));
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnNoti"));
		Engine.Run(0.5f);
		Assert.Equal(!music, SoundManager.Instance.MuteMusic);
		Assert.Equal(!effect, SoundManager.Instance.MuteEffect);
		Assert.Equal(!push, SaveHelper.Instance.GetBool("PushNotiOn", true));
		// The button's disabled child exists exactly while music is muted.
		Assert.Equal(!music, GameObject.Find("popups/settings(Clone)/bg/btnMusic/disabled") != null);

		// Facebook from the settings: connect, then disconnect again.
		bool fb = FBHelper.Instance.IsLoggedIn();
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnFacebook"));
		// The first click must change the login state within five seconds; the second click must
		// bring it back, and the label must match the starting state.
		Assert.True(Engine.RunUntil(() => FBHelper.Instance.IsLoggedIn() != fb, 5f));
		Engine.Run(1.5f);
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnFacebook"));
		Engine.Run(1.5f);
		Assert.Equal(fb, FBHelper.Instance.IsLoggedIn());
		Assert.Contains(fb ? "\"Connected\"" : "\"Connect\"", Engine.Dump("popups/settings(Clone)/bg/btnFacebook"));

		// Nothing was bought here, so restoring finds nothing and says so.
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnIAP"));
		// With no purchase to restore, the alert shows the localised restore_iap_fail text and VIP
		// stays off.
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("alert"), 5f));
		Assert.Contains(MultiLang.Get("restore_iap_fail"), Engine.Dump("popups/alert(Clone)"));
		Assert.False(UserInfo.Instance.IsVIP);

		// Set back directly rather than through the buttons, so later tests in the shared game see
		// the starting sound and push settings.
		SoundManager.Instance.MuteMusic = music;
		SoundManager.Instance.MuteEffect = effect;
		SaveHelper.Instance.Put("PushNotiOn", push);
		Assert.Empty(Engine.Exceptions);
	}

	/// <summary>
	/// The settings' version text plays an interstitial (the ad stand-in closes it at once) and
	/// the waiting spinner goes away after it.
	/// </summary>
	[Fact]
	public void VersionTextInSettingsShowsInterstitial()
	{
		_game.ToLobby();
		// The log count is taken before the click so that only lines written during this test are
		// searched.
		int logs = Engine.LogLines.Count;
		Assert.True(Engine.Click("lobby/btnSettings"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/settings(Clone)/bg/txtVer"));
		Engine.Run(3f);

		// GetRange(logs, Count - logs) takes just the new lines: 40 lines before and 43 after
		// gives the last three.
		Assert.Contains(Engine.LogLines.GetRange(logs, Engine.LogLines.Count - logs), l => l.Contains("interstitial shown"));
		// The waiting spinner has to be inactive again once the interstitial has closed.
		Assert.False(WaitingUI.Instance.transform.Find("waitingUI").gameObject.activeSelf);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void LanguageFromSettingsReloadsLobby()
	{
		_game.ToLobby();
		try
		{
			// The japan button saves the language as "japanese" and the reloaded lobby's Play
			// label is checked in that language.
			InterstitialsOnLanguageChange("japan");
			Assert.Equal("japanese", SaveHelper.Instance.GetString("lang"));
			Assert.Contains("\"プレイ\"", Engine.Dump("lobby/btnPlay"));

			InterstitialsOnLanguageChange("korea");
			Assert.Contains("\"플레이\"", Engine.Dump("lobby/btnPlay"));
			Assert.True(Engine.Click("lobby/btnSettings"));
			Engine.Run(1f);
			// Settings is reopened after the reload, so this checks that a popup built after the
			// change also uses the new language.
			Assert.Contains("\"구매 복원\"", Engine.Dump("popups/settings(Clone)/bg/btnIAP"));
			// Kept for the next start.
			Assert.Contains("\"lang\":\"korean\"", System.IO.File.ReadAllText(System.IO.Path.Combine(_game.DataPath, "save.json")));
			Assert.True(Engine.Click("popups/settings(Clone)/btnClose"));
			Engine.Run(1f);

			InterstitialsOnLanguageChange("us");
			Assert.Contains("\"Play\"", Engine.Dump("lobby/btnPlay"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// Reset in finally so later tests that compare against MultiLang.Get texts read them
			// in the default language, even if this test stops midway.
			MultiLang.Current = "default";
		}
	}

	/// <summary>
	/// Interstitials shown while the lobby reloads for a new language.
	/// </summary>
	static int InterstitialsOnLanguageChange(string lang = "us")
	{
		// Lines are counted from here, so the result covers only what the language change and the
		// reload write.
		int logs = Engine.LogLines.Count;
		// The old lobby object is kept so the wait below can tell when the reload has replaced it.
		GameObject lobby = GameObject.Find("lobby");
		Assert.True(Engine.Click("lobby/btnSettings"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/settings(Clone)/bg/btnLanguage"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/language(Clone)/" + lang));
		// Unity's equality makes a destroyed object compare equal to null, so this waits until the
		// old lobby is gone and the new one has its inbox.
		Assert.True(Engine.RunUntil(() => lobby == null && LobbyUI.Inbox != null, 20f));
		Engine.Run(1f);
		// Both interstitial and video log lines are counted, so either kind of ad shown during the
		// reload counts as one.
		return Engine.LogLines.GetRange(logs, Engine.LogLines.Count - logs).FindAll(l => l.Contains("interstitial shown") || l.Contains("show video")).Count;
	}

	/// <summary>
	/// The loading screen plays an interstitial for unpaid players past level 10 only.
	/// </summary>
	[Fact]
	public void LoadingInterstitialOnlyForUnpaidPlayersPastLevelTen()
	{
		_game.ToLobby();
		int level = UserInfo.Instance.Level;
		try
		{
			UserInfo.Instance.Level = 10;
			// Level 10 shows no ad, level 11 shows exactly one, and a paid player at level 11
			// shows none again.
			Assert.Equal(0, InterstitialsOnLanguageChange());
			UserInfo.Instance.Level = 11;
			Assert.Equal(1, InterstitialsOnLanguageChange());
			UserInfo.Instance.PaidUser = 1;
			Assert.Equal(0, InterstitialsOnLanguageChange());
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// Level and paid flag go back even on failure, because every later test shares this
			// player.
			UserInfo.Instance.Level = level;
			UserInfo.Instance.PaidUser = 0;
		}
	}

	/// <summary>
	/// The store answers unpaid: the coin shop shows the cancel and credits nothing. Paid (the
	/// test's switch), the order popup credits the pack once the server took it.
	/// </summary>
	[Fact]
	public void CoinPackCreditsOnlyWhenPaid()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin = 1000;
		try
		{
			Assert.True(Engine.Click("lobby/btnCoinShop"));
			Engine.Run(1f);
			// With TestPurchasesSucceed still false, the store refuses the purchase: an error
			// popup appears, there is no order, and coins and paid status stay unchanged.
			Assert.True(Engine.Click("popups/coinshop(Clone)/item0/btnBuy"));
			Assert.True(Engine.RunUntil(() => GameFixture.Shown("error"), 5f));
			Engine.Run(1f);
			Assert.False(GameFixture.Shown("order"));
			Assert.Equal(1000, UserInfo.Instance.Coin);
			Assert.False(UserInfo.Instance.IsPaidUser);
			Assert.True(Engine.Click("popups/error(Clone)/btnConfirm"));
			Engine.Run(1f);

			// From here purchases succeed, so the same button leads to the order popup.
			StandardPurchasingModule.TestPurchasesSucceed = true;
			Assert.True(Engine.Click("popups/coinshop(Clone)/item0/btnBuy"));
			ConfirmOrder();

			// The first coin pack adds 600, and the purchase makes the player a paid user.
			Assert.Equal(1000 + 600, UserInfo.Instance.Coin);
			Assert.True(UserInfo.Instance.IsPaidUser);
			// The server records the transaction under the product id followed by a colon.
			Assert.Contains(_game.ServerUser.transactions, t => t.StartsWith(IAPItemID.Coin0 + ":STANDIN."));
			Assert.False(GameFixture.Shown("coinshop"));

			// The same receipt again (saved as iap_<transaction id> once the server took it) is refused.
			StandardPurchasingModule.TestReplayReceipt = true;
			// With TestReplayReceipt set, the store hands back the receipt already used, and the
			// game answers with the invalid-receipt error and credits nothing more.
			Assert.True(Engine.Click("lobby/btnCoinShop"));
			Engine.Run(1f);
			Assert.True(Engine.Click("popups/coinshop(Clone)/item0/btnBuy"));
			Assert.True(Engine.RunUntil(() => GameFixture.Shown("error"), 5f));
			Engine.Run(1f);
			Assert.Contains(MultiLang.Get("error_invalid_receipt"), Engine.Dump("popups/error(Clone)"));
			Assert.False(GameFixture.Shown("order"));
			Assert.Equal(1000 + 600, UserInfo.Instance.Coin);
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// Store switches, paid status and VIP are cleared whether or not the assertions held.
			ClearPurchases();
		}
	}

	[Fact]
	public void AdInCoinShopGivesHundredCoinsThenWaits()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin = 1000;
		// Removing adrtc100 makes the coin-shop ad available; after its reward, AdRewardTime is
		// false and the item shows a timer instead.
		SaveHelper.Instance.Remove("adrtc100", true);

		Assert.True(Engine.Click("lobby/btnCoinShop"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/coinshop(Clone)/itemad/btnBuy"));
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("gift"), 5f));
		Engine.Run(0.5f);
		Assert.True(Engine.Click("popups/gift(Clone)/btnConfirm"));
		Engine.Run(2f);

		Assert.Equal(1100, UserInfo.Instance.Coin);
		Assert.False(CoinShopPopup.AdRewardTime());
		Assert.Contains("time", Engine.Dump("popups/coinshop(Clone)/itemad"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AdInCoinShopClosedBeforeTheRewardStillGivesHundredCoins()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin = 1000;
		SaveHelper.Instance.Remove("adrtc100", true);
		// Three minutes on, the network of the last video may play again; its reward comes after the close.
		Engine.Run(180f);

		Assert.True(Engine.Click("lobby/btnCoinShop"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/coinshop(Clone)/itemad/btnBuy"));
		// The ad's popup is closed right after the click, before any reward, and the gift popup
		// must still arrive with 100 coins.
		PopupManager.Instance.GetLastPopup().Close(true);
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("gift"), 5f));
		Engine.Run(0.5f);
		Assert.True(Engine.Click("popups/gift(Clone)/btnConfirm"));
		Engine.Run(2f);

		Assert.Equal(1100, UserInfo.Instance.Coin);
		Assert.Empty(Engine.Exceptions);
	}

	/// <summary>
	/// A booster with none left opens its purchase in the game; short of coins it sends the
	/// player to the coin shop and buys nothing.
	/// </summary>
	[Fact]
	public void HammerBoughtWithCoinsInGame()
	{
		_game.ToLobby();
		UserInfo.Instance.InfinityLife = 0;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		UserInfo.Instance.SetItemCount("gameitem_hammer", 0);
		// With no coins, Buy sends the player to the coin shop, and the hammer count stays at
		// zero.
		UserInfo.Instance.Coin = 0;
		LevelPlayTests.StartLevel();

		Assert.True(Engine.Click("GameRootObject/ui/btnHammer"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/buyItem(Clone)/btnBuy"));
		Engine.Run(1f);
		Assert.True(GameFixture.Shown("coinshop"));
		Assert.Equal(0, UserInfo.Instance.GetItemCount("gameitem_hammer"));
		// Closing the coin shop leaves the buyItem popup open, so the second Buy below clicks the
		// same popup.
		PopupManager.Instance.GetLastPopup().Close(true);
		Engine.Run(1.5f);

		UserInfo.Instance.Coin = 5000;
		int price = IAPConfig.Instance.GetPrice("gameitem_hammer");
		Assert.True(Engine.Click("popups/buyItem(Clone)/btnBuy"));
		Assert.True(Engine.RunUntil(() => UserInfo.Instance.GetItemCount("gameitem_hammer") > 0, 5f));
		Engine.Run(1f);

		// One purchase gives BuyItemQuantity hammers, not necessarily one.
		Assert.Equal(IAPConfig.Instance.BuyItemQuantity, UserInfo.Instance.GetItemCount("gameitem_hammer"));
		Assert.Equal(5000 - price, UserInfo.Instance.Coin);
		Assert.Equal(5000 - price, _game.ServerUser.coin);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void LimitedTimeOfferBoughtEndsTheOffer()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin = 1000;
		// ltoffer chooses the product and ltoffert sets the end an hour ahead; the lobby reads
		// them only on entry, hence ReloadLobby.
		SaveHelper.Instance.Put("ltoffer", IAPItemID.Coin2Off50);
		SaveHelper.Instance.Put("ltoffert", Util.NowUnixTimeStamp() + 3600L, true);
		try
		{
			GameFixture.ReloadLobby();
			Assert.True(Engine.Click("lobby/btnOffer"));
			Engine.Run(4f);
			// The offer shows the time left until its end: just under an hour.
			Assert.Matches("time \"(60:00|59:[0-9][0-9])\"", Engine.Dump("popups/limitedTimeOffer(Clone)/bg/timeleft"));
			StandardPurchasingModule.TestPurchasesSucceed = true;
			Assert.True(Engine.Click("popups/limitedTimeOffer(Clone)/bg/btnConfirm"));
			ConfirmOrder();

			// The 50%-off pack credits 6600, ends the offer and removes the lobby's offer button.
			Assert.Equal(1000 + 6600, UserInfo.Instance.Coin);
			Assert.False(Session.Instance.limitedTimeOffer);
			Assert.Null(GameObject.Find("lobby/btnOffer"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// The offer's product key is removed so later lobby entries show no offer.
			SaveHelper.Instance.Remove("ltoffer", true);
			ClearPurchases();
		}
	}

	/// <summary>
	/// VIP bought from the lobby's VIP button while the running offer is VIP at 70% off: the button
	/// sells that one and buying it ends the offer; the button then shows the benefits, and the next
	/// lobby entry brings the daily VIP gift.
	/// </summary>
	[Fact]
	public void VIPBoughtAt70OffEndsTheOfferGivesBenefitsAndDailyGift()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin = 1000;
		SaveHelper.Instance.Put("ltoffer", IAPItemID.VIPOff70);
		SaveHelper.Instance.Put("ltoffert", Util.NowUnixTimeStamp() + 3600L, true);
		try
		{
			Assert.True(Engine.Click("lobby/btnVIP"));
			Engine.Run(1f);
			// With the 70%-off offer running, the VIP button opens that offer's popup at its price
			// instead of the plain VIP sale.
			Assert.Contains("\"$ 5.99\"", Engine.Dump("popups/vipOfferOff70(Clone)"));
			StandardPurchasingModule.TestPurchasesSucceed = true;
			Assert.True(Engine.Click("popups/vipOfferOff70(Clone)/bg/btnBuy"));
			ConfirmOrder();
			Assert.True(UserInfo.Instance.IsVIP);
			Assert.False(Session.Instance.limitedTimeOffer);
			Assert.Contains(_game.ServerUser.transactions, t => t.StartsWith(IAPItemID.VIPOff70 + ":"));

			Assert.True(Engine.Click("lobby/btnVIP"));
			Engine.Run(1f);
			Assert.True(GameFixture.Shown("vipBenefits"));

			// Zeroing the last gift time makes the daily VIP gift due, so the next lobby entry
			// shows it, and it adds 2000 coins.
			UserInfo.Instance.LastVIPGiftTime = 0;
			GameFixture.ReloadLobby();
			Assert.True(Engine.Click("popups/vipGift(Clone)/btnConfirm"));
			Engine.Run(2f);
			Assert.Equal(1000 + 2000, UserInfo.Instance.Coin);
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			SaveHelper.Instance.Remove("ltoffer", true);
			ClearPurchases();
		}
	}

	/// <summary>
	/// The start popup of a retried level (offered when a level's moves run out) offers the
	/// dropped gift; its ad gives the gift.
	/// </summary>
	[Fact]
	public void DroppedGiftOnRetryGivesItsRewardAfterTheAd()
	{
		_game.ToLobby();
		// Removing dgt makes a dropped gift available for the retry's start popup.
		SaveHelper.Instance.Remove("dgt", true);
		int gifts = _game.ServerUser.gifts.Count;

		// Level 2's few moves run out; closing the out-of-moves popup loses the level.
		UserInfo.Instance.Level = 2;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		LevelPlayTests.StartLevel();
		// Matches are played until level 2's moves reach zero, which brings up the out-of-moves
		// popup.
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.None, () => Session.Instance.moves == 0, 20);
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("outOfMoves"), 10f));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/outOfMoves(Clone)/normal/btnClose"));
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("startgame"), 10f));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/startgame(Clone)/gift"));
		Engine.Run(1f);
		Assert.True(Engine.Click("popups/droppedGift(Clone)/btnConfirm"));
		Assert.True(Engine.RunUntil(() => GameFixture.Shown("gift"), 5f));
		Engine.Run(1f);

		Assert.False(GameFixture.Shown("droppedGift"));
		// The ad's reward is recorded on the server as one new gift.
		Assert.Equal(gifts + 1, _game.ServerUser.gifts.Count);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void LevelBonusBoxOpensInLobby()
	{
		_game.ToLobby();
		int level = UserInfo.Instance.Level;
		UserInfo.Instance.Coin = 1000;
		try
		{
			UserInfo.Instance.Level = 21;
			// Level 21 must have a pending bonus; its coin amount and the claimed index are read
			// before the box opens.
			GiftInfo bonus = UserInfo.Instance.GetCurrentLevelBonus();
			Assert.NotNull(bonus);
			int gifts = _game.ServerUser.gifts.Count;
			int claimed = UserInfo.Instance.GetLevelBonusIdx();

			GameFixture.ReloadLobby();
			Assert.True(GameFixture.Shown("treasurebox"));
			// Using Click as the condition retries the click until the button takes it.
			Assert.True(Engine.RunUntil(() => Engine.Click("popups/treasurebox(Clone)/btnConfirm"), 5f));
			Engine.Run(2f);

			Assert.Equal(1000 + bonus.gifts["coin"].Get(), UserInfo.Instance.Coin);
			Assert.Equal(gifts + 1, _game.ServerUser.gifts.Count);
			// Claiming the box advances the level-bonus index by one, so the same box does not
			// open again.
			Assert.Equal(claimed + 1, UserInfo.Instance.GetLevelBonusIdx());
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			UserInfo.Instance.Level = level;
		}
	}

	[Fact]
	public void DailyWheelSpinsOnceAndCollects()
	{
		_game.ToLobby();
		// Removing the last daily-bonus key makes the wheel due; the reload then shows its lobby
		// button, which disappears once the wheel is opened.
		SaveHelper.Instance.Remove(SaveKeys.LastDailyBonus2, true);
		try
		{
			GameFixture.ReloadLobby();
			int gifts = _game.ServerUser.gifts.Count;
			Assert.True(Engine.Click("lobby/btnWheel"));
			Engine.Run(1f);
			Assert.Null(GameObject.Find("lobby/btnWheel"));
			Assert.True(Engine.Click("popups/dailyWheel(Clone)/btnConfirm"));
			// Twelve seconds let the spin finish before Collect is clicked.
			Engine.Run(12f);
			Assert.True(Engine.Click("popups/dailyWheel(Clone)/btnCollect"));
			Engine.Run(2f);

			Assert.False(GameFixture.Shown("dailyWheel"));
			// After collecting, the dbi2 key is gone and the daily-bonus flag is cleared.
			Assert.False(SaveHelper.Instance.ContainsKey("dbi2"));
			Assert.Equal(gifts + 1, _game.ServerUser.gifts.Count);
			Assert.False(Session.Instance.dailyBonus);
			lock (Engine.LogLines)
				Assert.Contains(Engine.LogLines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[LocalNotification\] #1 in (11:59|12:00)"));
			Assert.Empty(Engine.Exceptions);
		}
		finally
		{
			// Infinite life is cleared afterwards so later life tests start with counted lives,
			// whatever the wheel gave.
			UserInfo.Instance.InfinityLife = 0;
		}
	}
}
