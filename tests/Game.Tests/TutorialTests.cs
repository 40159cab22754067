/*
 * Checks first-time tutorials: each test clears a saved shown flag, starts a level from the lobby,
 * checks the tutorial runs and sets the flag, and that the flag stops a repeat.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("game")]
public class TutorialTests
{
	readonly GameFixture _game;
	public TutorialTests(GameFixture game) { _game = game; }

	[Fact]
	public void FirstLevelShowsTheGoalTutorialOnceAndItsOkHandsBackTheUI()
	{
		_game.ToLobby();
		UserInfo.Instance.Level = 1;
		// Removing the flag makes the goal tutorial due again, whatever earlier tests sharing the
		// fixture did.
		SaveHelper.Instance.Remove("showed_tutorial_game_1_1", true);
		LevelPlayTests.StartLevel();
		Assert.True(GameObject.Find("Common/overUI/tutorialMessage").activeSelf);
		var raycaster = GameObject.Find("GameRootObject/ui").GetComponent<GraphicRaycaster>();
		// While the message is up, the game canvas takes no clicks or drags.
		Assert.False(raycaster.enabled);
		// The mask's cut-out (in the world) lies on the goals (on the camera-space canvas).
		Transform goals = GameObject.Find("GameRootObject/ui/topui/topbg/board/masking").transform;
		Vector2 cut = Camera.main.WorldToScreenPoint(GameObject.Find("Common/tutorial_mask/mask").transform.position);
		Assert.Equal(RectTransformUtility.WorldToScreenPoint(raycaster.GetComponent<Canvas>().worldCamera, goals.position), cut);
		// A matching drag on the board before OK plays nothing.
		int moves = Session.Instance.moves;
		var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
		Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
		Engine.Run(2f);
		// Two seconds covers the swap animation, and a played swap would change the move count.
		Assert.Equal(moves, Session.Instance.moves);

		Assert.True(Engine.Click("Common/overUI/tutorialMessage/btnConfirm"));
		Engine.Run(1f);
		// transform.Find is used because GameObject.Find skips inactive objects, which the closed
		// message is.
		Assert.False(GameObject.Find("Common/overUI").transform.Find("tutorialMessage").gameObject.activeSelf);
		Assert.True(raycaster.enabled);
		Assert.True(SaveHelper.Instance.GetBool("showed_tutorial_game_1_1"));
		Assert.Empty(Engine.Exceptions);
	}

	[Fact]
	public void FirstSoltelioLevelBreaksItsMiddleBallsAsItsTutorialOnce()
	{
		_game.ToLobby();
		UserInfo.Instance.Level = 8;
		UserInfo.Instance.SetLife(UserInfo.MaxLife);
		SaveHelper.Instance.Remove("showed_tutorial_soltelio", true);
		// Counts lit ball animators on the soltelio board, which are those whose name contains
		// _on.
		System.Func<int> lit = () => GameObject.Find("GameRootObject/gameLayer").GetComponent<GameManager>().SoltelioBoard
			.GetComponentsInChildren<Animator>().Count(a => a.name.Contains("_on"));
		LevelPlayTests.StartLevel();
		Assert.True(lit() > 1, "the walker did not move");
		Assert.True(SaveHelper.Instance.GetBool("showed_tutorial_soltelio"));
		_game.ToLobby();
		LevelPlayTests.StartLevel();
		// With the flag saved, the tutorial doesn't run, so only one ball stays lit.
		Assert.Equal(1, lit());
		Assert.Empty(Engine.Exceptions);
	}
}
