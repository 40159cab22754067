using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// One game per test run, started as the Player starts it, against the game-server stand-in on a
/// free loopback port, with its own data folder. The engine and the game keep static state, so the
/// tests share it and run one after another.
/// </summary>
public sealed class GameFixture : IDisposable
{
	public readonly GameServer Server = new GameServer();
	public readonly string DataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

	public GameFixture()
	{
		Server.Start(0);
		ReqManager.ServerUrl = "http://127.0.0.1:" + Server.Port + "/";
		Directory.CreateDirectory(DataPath);
		Host.Start(DataPath);
		Engine.Run(2f);
		// The first start asks for the privacy agreement before the lobby.
		Assert.True(Engine.Click("popups/privacy(Clone)/btnAccept"));
		Assert.True(Engine.RunUntil(() => LobbyUI.Inbox != null, 10f));
		// A returning player: the first level's and the soltelio tutorials were seen (TutorialTests shows them).
		SaveHelper.Instance.Put("showed_tutorial_game_1_1", true, true);
		SaveHelper.Instance.Put("showed_tutorial_soltelio", true, true);
	}

	/// <summary>
	/// Every test starts in the lobby with no popup open and the same random sequence, wherever the
	/// test before it ended.
	/// </summary>
	public void ToLobby()
	{
		if (Common.Instance.CurrentName != "lobby")
			Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => Common.Instance.CurrentName == "lobby" && LobbyUI.Inbox != null, 20f));
		Engine.Run(1f);
		for (int i = 0; i < 10 && PopupManager.Instance.GetPopupCount() > 0; i++)
		{
			PopupManager.Instance.GetLastPopup().Close(true);
			Engine.Run(0.5f);
		}
		Engine.Exceptions.Clear();
		// Each test deals its boards from the same seed, whatever ran before it.
		UnityEngine.Random.InitState(12345);
	}

	/// <summary>
	/// Enters the lobby again, as after a game, so it shows the popups its data asks for.
	/// </summary>
	public static void ReloadLobby()
	{
		GameObject old = GameObject.Find("lobby");
		Common.Instance.MoveScene(Common.LobbyScene);
		Assert.True(Engine.RunUntil(() => old == null && LobbyUI.Inbox != null, 20f));
		Engine.Run(1f);
	}

	/// <summary>The server's record of the signed-in user.</summary>
	public GameServer.User ServerUser => Server.Data.users.Find(u => u.uid == ReqManager.Instance.UID);

	public static bool Shown(string id) => Engine.Dump("popups").Contains(id + "(Clone)");

	public void Dispose()
	{
		Server.Stop();
		try { Directory.Delete(DataPath, true); } catch (IOException) { }
	}
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
