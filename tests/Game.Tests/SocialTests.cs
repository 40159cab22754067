using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using MiniJSONLib;
using UnityEngine;
using Xunit;

/// <summary>
/// The social side from the lobby: the save conflict, Facebook login and the inbox, sending lives,
/// the weekly tournament, the album and the event; plus the archive unpacking images rely on.
/// </summary>
[Collection("game")]
public class SocialTests
{
	readonly GameFixture _game;
	public SocialTests(GameFixture game) { _game = game; }

	static void Click(string path)
	{
		Assert.True(Engine.Click(path), "click " + path);
		Engine.Run(1f);
	}

	[Fact]
	public void NewerServerSaveAsksWhichToKeepAndLoadsTheServerOne()
	{
		_game.ToLobby();
		UserInfo.Instance.Coin += 0; // marks the profile changed, so it is saved now
		UserInfo.Instance.Save();
		int coin = UserInfo.Instance.Coin;
		// Another device saved this account later, with more coins.
		var saved = (Dictionary<string, object>)Json.Deserialize(SaveHelper.Instance.GetString(SaveKeys.UserInfo));
		saved["coin"] = coin + 777;
		_game.ServerUser.data = Json.Serialize(saved);
		_game.ServerUser.version = UserInfo.Instance.Version + 5;
		// The game signs in again (as after a long pause) and comes back to the lobby.
		ReqManager.Instance.Login();
		Assert.True(Engine.RunUntil(() => UserInfo.ServerData != null, 10f));
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/vConflict(Clone)") != null, 20f));
		Engine.Run(1f);

		// Confirming with no choice keeps the popup.
		Click("popups/vConflict(Clone)/bg/btnConfirm");
		Assert.NotNull(GameObject.Find("popups/vConflict(Clone)"));
		Click("popups/vConflict(Clone)/bg/frame/prev");
		Click("popups/vConflict(Clone)/bg/btnConfirm");
		Click("popups/loadConfirm(Clone)/bg/btnConfirm");
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 20f));
		Engine.Run(2f);
		Assert.Equal(coin + 777, UserInfo.Instance.Coin);
		Assert.Null(UserInfo.ServerData);
		Assert.Null(GameObject.Find("popups/vConflict(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}

	/// <summary>
	/// Signed out of Facebook with three lives; this account is known on the server by its Facebook
	/// id "local", and a friend "friend1" has logged in there. Returns the friend's uid.
	/// </summary>
	long SignedOutWithThreeLivesAndAFriend()
	{
		if (FBHelper.Instance.IsLoggedIn())
			FBHelper.Instance.Logout();
		UserInfo.Instance.InfinityLife = 0;
		UserInfo.Instance.SetLife(3);
		_game.ServerUser.fbid = "local";
		return (long)_game.Server.Handle("login", new JsonObject { ["deviceId"] = "friend-device", ["fbid"] = "friend1" })["uid"];
	}

	[Fact]
	public void FacebookLoginInTheInboxFetchesALifeAFriendSentAndClaimingItAddsIt()
	{
		_game.ToLobby();
		// A friend sends this account a life.
		long friend = SignedOutWithThreeLivesAndAFriend();
		_game.Server.Handle("sendMessage", new JsonObject { ["uid"] = friend, ["to"] = new JsonArray("local"), ["type"] = (int)Message.Type.SendLife });

		Click("lobby/btnInbox");
		Click("popups/inbox(Clone)/bg/fbConnect/btnConnect");
		Assert.True(Engine.RunUntil(() => MessageManager.LifeMessageCount > 0, 10f));
		Assert.True(FBHelper.Instance.IsLoggedIn());
		Click("popups/inbox(Clone)/btnClose");
		Click("lobby/btnInbox");
		Assert.Contains(MultiLang.Get("inbox_send").Replace("$$", "<color=#005078>" + MultiLang.Get("soltelio") + "</color>"), Engine.Dump("popups/inbox(Clone)"));
		// The row shows the friend's picture from the Facebook graph, kept in the image cache.
		Assert.True(Engine.RunUntil(() => ExternalImage.IsExists("https://graph.facebook.com/friend1/picture?type=square"), 5f));

		Click("popups/inbox(Clone)/bg/list/Viewport/Content/inboxItem(Clone)/btn");
		Engine.Run(2f);
		Assert.Equal(4, UserInfo.Instance.Life);
		Assert.Equal(0, MessageManager.LifeMessageCount);
		Assert.Empty(_game.ServerUser.messages);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AnAskAnsweredSignedOutLogsInFirstAndStaysUntilTheFriendGotTheLife()
	{
		_game.ToLobby();
		SignedOutWithThreeLivesAndAFriend();
		GameServer.User friend = _game.Server.Data.users.First(u => u.fbid == "friend1");
		friend.messages.Clear();
		MessageManager.Messages.Clear();
		MessageManager.Data.Remove(MessageManager.TypeToCode(Message.Type.SendLife) + "friend1", false);
		// The friend asked for a life; this account is not linked to Facebook on the server yet.
		_game.ServerUser.fbid = null;
		_game.ServerUser.messages.Add(new GameServer.Message { from = "friend1", type = (int)Message.Type.ReceiveAskLife, writedate = 1 });
		ReqManager.Instance.GetMessages();
		Assert.True(Engine.RunUntil(() => MessageManager.Messages.Any(x => x.type == Message.Type.ReceiveAskLife), 5f));

		Click("lobby/btnInbox");
		Click("popups/inbox(Clone)/bg/list/Viewport/Content/inboxItem(Clone)/btn");
		Assert.True(Engine.RunUntil(() => friend.messages.Count > 0, 5f));
		Assert.True(FBHelper.Instance.IsLoggedIn());
		Assert.Equal((int)Message.Type.ReceiveSendLife, friend.messages[0].type);
		Assert.True(Engine.RunUntil(() => _game.ServerUser.messages.Count == 0 && MessageManager.Messages.Count == 0, 5f));
		Engine.Run(1f);
		Assert.Contains(MultiLang.Get("inbox_empty"), Engine.Dump("popups/inbox(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void TournamentRunScoresEndsWithResultsAndTheBestScoreReachesTheServer()
	{
		_game.ToLobby();
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		WeeklyTourManager.MyRank.score = 0;
		// A rival scored more this week, so the player's row comes second.
		var rival = new GameServer.User { uid = _game.Server.Data.nextUid++ };
		rival.wtScores[DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (7 * 24 * 3600)] = 1000000;
		_game.Server.Data.users.Add(rival);
		Click("lobby/btnWeeklyTour");
		Assert.NotNull(GameObject.Find("popups/wtLeaderboard(Clone)"));
		Click("popups/wtLeaderboard(Clone)/btnConfirm");

		long tries = UserInfo.Instance.LevelTryCount;
		_game.ServerUser.levelStarts.TryGetValue(1, out int starts);
		Click("lobby/btnWtPlay");
		Click("popups/startgame(Clone)/btnPlay");
		var m = (GameManager)null;
		Assert.True(Engine.RunUntil(() => (m = GameObject.Find("GameRootObject/gameLayer")?.GetComponent<GameManager>()) != null && m.StartedGame, 20f));
		Engine.Run(2f);
		// The run is no try of the player's level: it starts as the weekly-tour level.
		Assert.True(Session.IsWeeklyTourMode());
		Assert.Equal(Session.WeeklyTourLevel, Session.Instance.level);
		Assert.Equal(tries, UserInfo.Instance.LevelTryCount);
		Assert.Equal(starts, _game.ServerUser.levelStarts.GetValueOrDefault(1));
		// Page 1's red goal cleared with moves left pays its bonus, then page 2 plays out.
		LevelPlayTests.PlayMatches(NormalBlock.ColorType.Red, () => GameObject.Find("popups/outOfMovesWt(Clone)") != null, 8);
		Assert.Equal(1, m.ActivePageIdx);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/outOfMovesWt(Clone)") != null, 10f));
		Engine.Run(1f);
		Click("popups/outOfMovesWt(Clone)/normal/btnClose");
		// The score and the bonus count up to the total, then the buttons show.
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/wtResults(Clone)") != null, 10f));
		Engine.Run(4f);
		long bonus = GameObject.Find("popups/wtResults(Clone)/bg/lvBonus/scoreBonus").GetComponent<ImageText>().CurrentNumber;
		Assert.True(bonus > 0);
		Assert.Equal(m.Score, GameObject.Find("popups/wtResults(Clone)/bg/scoreTotal").GetComponent<ImageText>().CurrentNumber);
		Assert.DoesNotContain("\\n0%", Engine.Dump("popups/wtResults(Clone)/bg/lvBonus"));
		Click("popups/wtResults(Clone)/bg/btnOK");
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 20f));

		Assert.Equal(m.Score, WeeklyTourManager.MyRank.score);
		Assert.True(Engine.RunUntil(() => _game.ServerUser.wtScores.Values.Contains((int)m.Score), 5f));
		// The leaderboard opened now shows the run's score, as the server ranks it.
		Assert.True(Engine.RunUntil(() => WeeklyTourManager.Ranks.Any(r => r.uid == _game.ServerUser.uid && r.score == m.Score), 5f));
		Click("lobby/btnWeeklyTour");
		string board = Engine.Dump("popups/wtLeaderboard(Clone)");
		Assert.Contains("\"" + m.Score + "\"", board);
		// The list is shorter than its viewport (y 340 to 980): it starts at the top, the player's row second.
		Assert.Contains("me [bg_me] @(360,860)", board);
		_game.Server.Data.users.Remove(rival);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AFinishedWeeksRewardShowsInTheLobbyAndItsBoxAddsTheCoins()
	{
		_game.ToLobby();
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// Last week this player was first; the week is over now.
		_game.ServerUser.wtScores[now / (7 * 24 * 3600) - 1] = 500;
		_game.Server.Data.wtRewards["1"] = new Dictionary<string, int> { { "coin", 300 } };
		int coin = UserInfo.Instance.Coin;
		// The game signs in again (as after a long pause) and comes back to the lobby.
		ReqManager.Instance.Login();
		Assert.True(Engine.RunUntil(() => Session.Instance.standbyPopup.WtReward != null, 10f));
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/wtReward(Clone)") != null, 20f));
		Engine.Run(1f);

		Click("popups/wtReward(Clone)/btnConfirm");
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/wtRewardBox(Clone)/btnConfirm") != null, 10f));
		Click("popups/wtRewardBox(Clone)/btnConfirm");
		Engine.Run(2f);
		Assert.Equal(coin + 300, UserInfo.Instance.Coin);
		Assert.Null(Session.Instance.standbyPopup.WtReward);
		Assert.True(Engine.RunUntil(() => _game.ServerUser.rewards.Count == 0, 5f));
		Assert.Empty(Engine.Exceptions);
	}

	/// <summary>Facebook's friend list as cached on this device by an earlier login; no life sent to the friend yet.</summary>
	static void FriendCachedAndReadyForALife()
	{
		SaveHelper.Instance.Put("localfriends", "{\"friend1\":\"Friend One\"}");
		SaveHelper.Instance.Put("localallfriends", "{\"friend1\":\"Friend One\"}");
		SaveHelper.Instance.Put("localcachedTime", Util.NowUnixTimeStamp());
		MessageManager.InitStatic();
		MessageManager.Data.Remove(MessageManager.TypeToCode(Message.Type.SendLife) + "friend1", false);
	}

	[Fact]
	public void SendingALifeFromTheLifePopupReachesTheFriendOnTheServerAndInviteShares()
	{
		_game.ToLobby();
		SignedOutWithThreeLivesAndAFriend();
		GameServer.User friend = _game.Server.Data.users.First(u => u.fbid == "friend1");
		friend.messages.Clear();
		FriendCachedAndReadyForALife();

		Click("lobby/btnLife");
		Click("popups/life(Clone)/btnSend");
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/sendmsg(Clone)/bg/frame/Viewport/Content/sendmsgItem(Clone)") != null, 10f));
		Engine.Run(1f);
		Assert.Contains("Friend One", Engine.Dump("popups/sendmsg(Clone)"));
		Click("popups/sendmsg(Clone)/bg/btnSend");
		Assert.True(Engine.RunUntil(() => friend.messages.Count > 0, 5f));
		Assert.Equal((int)Message.Type.ReceiveSendLife, friend.messages[0].type);
		Assert.Equal("local", friend.messages[0].from);
		// A second send to the same friend waits six hours.
		Assert.False(MessageManager.CanDoAction("friend1", Message.Type.SendLife));
		Click("popups/life(Clone)/btnClose");

		Engine.LogLines.Clear();
		Click("lobby/btnInvite");
		Click("popups/invite(Clone)/bg/btnInvite");
		Assert.Contains(Engine.LogLines, l => l.Contains("[NativeShare]") && l.Contains(MultiLang.Get("desc_invite")));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void SendingBeforeTheFriendListHasLoadedClosesThePopup()
	{
		_game.ToLobby();
		SignedOutWithThreeLivesAndAFriend();
		FriendCachedAndReadyForALife();
		Click("lobby/btnLife");
		Assert.True(Engine.Click("popups/life(Clone)/btnSend"));
		// Pressed on the popup's first frames, while the friend's row is still loading.
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/sendmsg(Clone)/bg/btnSend")?.GetComponent<ButtonHelper>().OnClicked != null, 1f));
		Assert.Null(GameObject.Find("popups/sendmsg(Clone)/bg/frame/Viewport/Content/sendmsgItem(Clone)"));
		Click("popups/sendmsg(Clone)/bg/btnSend");
		Assert.Null(GameObject.Find("popups/sendmsg(Clone)"));
		Assert.Empty(Engine.Exceptions);
		// The friend is no longer cached as known, for the tests that come after.
		SaveHelper.Instance.Remove("localallfriends", true);
	}

	[Fact]
	public void GooglePlayFromSettingsSignsInAndShowsTheAchievements()
	{
		_game.ToLobby();
		Engine.LogLines.Clear();
		Click("lobby/btnSettings");
		Click("popups/settings(Clone)/bg/btnGooglePlay");
		Engine.Run(1f);
		Assert.True(SocialHelper.Instance.IsLoggedIn());
		Assert.Contains(Engine.LogLines, l => l.Contains("[PlayGames] achievements UI"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void TheAlbumShowsTheEpisodesAndANewEpisodeShowsItsCard()
	{
		_game.ToLobby();
		int level = UserInfo.Instance.Level;
		UserInfo.Instance.Level = 1;
		string Card(string levels) => MultiLang.Get("levels#").Replace("$$", levels) + "\" @(";
		// One card a screen wide per episode of five levels, the current one in the middle.
		Click("lobby/btnAlbum");
		string album = Engine.Dump("popups/album(Clone)");
		Assert.Contains(Card("1-5") + "360,", album);
		Assert.Contains(Card("6-10") + "1080,", album);
		Click("popups/album(Clone)/btnRight");
		Click("popups/album(Clone)/btnRight");
		album = Engine.Dump("popups/album(Clone)");
		Assert.Contains(Card("6-10") + "-360,", album);
		Assert.Contains(Card("11-15") + "360,", album);
		Click("popups/album(Clone)/btnBack");
		Assert.Null(GameObject.Find("popups/album(Clone)"));

		// Back from winning level 5 (which sets this flag), the lobby shows the second episode's card.
		UserInfo.Instance.Level = 6;
		Session.Instance.standbyPopup.UnlockEpisode = true;
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => GameObject.Find("popups/unlockEpisode(Clone)/Canvas/btnContinue") != null, 20f));
		Engine.Run(2f);
		UserInfo.Instance.Level = level;
		Assert.Contains("[ep002]", Engine.Dump("popups/unlockEpisode(Clone)"));
		Click("popups/unlockEpisode(Clone)/Canvas/btnContinue");
		Assert.Null(GameObject.Find("popups/unlockEpisode(Clone)"));
		Assert.False(Session.Instance.standbyPopup.UnlockEpisode);
		// Opened past the last level (in this new lobby), the album shows the last card.
		UserInfo.Instance.Level = ClientInfo.MaxLevel + 1;
		Click("lobby/btnAlbum");
		UserInfo.Instance.Level = level;
		Assert.Contains(Card("11-15") + "360,", Engine.Dump("popups/album(Clone)"));
		Click("popups/album(Clone)/btnBack");
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void PastTheLastLevelWithANewerAppTheStartOffersTheUpdate()
	{
		_game.ToLobby();
		int level = UserInfo.Instance.Level;
		// The store has a newer version with more levels; the game learns it at its next sign-in.
		_game.Server.Data.appVer = "99.0";
		_game.Server.Data.maxLevel = ClientInfo.MaxLevel + 20;
		ReqManager.Instance.Login();
		Assert.True(Engine.RunUntil(() => ClientInfo.IsUpdatesAvailable(), 10f));
		_game.Server.Data.appVer = null;
		UserInfo.Instance.Level = ClientInfo.MaxLevel + 1;

		Click("lobby/btnPlay");
		UserInfo.Instance.Level = level;
		Assert.Null(GameObject.Find("popups/startgame(Clone)"));
		Assert.Contains("99.0", Engine.Dump("popups/appVerConfirm(Clone)"));
		Click("popups/appVerConfirm(Clone)/bg/btnConfirm");
		Assert.Null(GameObject.Find("popups/appVerConfirm(Clone)"));
		Assert.Equal("99.0", SaveHelper.Instance.GetString("lastAppConfirmVer"));
		SaveHelper.Instance.Remove(SaveKeys.ServerAppVer, false);
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void WhileTheEventRunsTheLobbyOffersItsQuestWithTheGiftsCollected()
	{
		_game.ToLobby();
		Assert.False(GameObject.Find("lobby/btnChristmas") != null && ReqManager.EventEndTime == 0);
		// The server starts a three-day event; the game learns it at its next sign-in.
		_game.Server.Data.eventName = "xmas";
		_game.Server.Data.eventEndTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3 * 24 * 3600;
		_game.Server.Data.eventReward = new Dictionary<string, int> { { "coin", 1000 } };
		ReqManager.Instance.Login();
		Assert.True(Engine.RunUntil(() => ReqManager.EventNameStr == "xmas", 10f));
		_game.Server.Data.eventName = null;
		ChristmasQuest.Collect(0);
		ChristmasQuest.Collect(5);
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 20f));
		Engine.Run(1f);

		Click("lobby/btnChristmas");
		string quest = Engine.Dump("popups/christmas(Clone)");
		Assert.Contains("2 / 17", quest);
		Assert.Contains("X 1,000", quest);
		Assert.Contains(MultiLang.Get("#d").Replace("$$", ((ReqManager.EventEndTime - Util.NowUnixTimeStamp()) / 86400).ToString()), quest);
		Click("popups/christmas(Clone)/btnClose");
		Assert.Null(GameObject.Find("popups/christmas(Clone)"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void AtLevel15TheNextEpisodeBackgroundIsDownloadedUnpackedAndCached()
	{
		_game.ToLobby();
		int level = UserInfo.Instance.Level;
		string url = ClientInfo.ExternalEpisodeBGPath(3);
		ExternalImage.RemoveCache(url);
		// What the start does for a player at level 15: the third episode's background is fetched.
		UserInfo.Instance.Level = 15;
		Common.Instance.PreloadNextEpisodeBG();
		UserInfo.Instance.Level = level;
		Assert.True(Engine.RunUntil(() => ExternalImage.IsExists(url), 10f));
		// Back in the lobby at that level, it is the lobby's background.
		UserInfo.Instance.Level = 15;
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => Engine.Dump("lobby/bg").Contains("bg [] <" + url + ">"), 20f));
		UserInfo.Instance.Level = level;

		// The server's .7z held a Cats file; its picture is kept in persistent/img as a Cats file.
		var index = (IDictionary<string, object>)Json.Deserialize(File.ReadAllText(Path.Combine(Application.persistentDataPath, "image.json")));
		var entry = (IDictionary<string, object>)Json.Deserialize((string)index[url]);
		Cats.CatsData cats = Cats.ReadCats(File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "img", (string)entry["filePath"])));
		Assert.NotEmpty(cats.data);
		Assert.Empty(Engine.Exceptions);
	}
}
