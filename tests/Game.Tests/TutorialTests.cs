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
		SaveHelper.Instance.Remove("showed_tutorial_game_1_1", true);
		LevelPlayTests.StartLevel();
		Assert.True(GameObject.Find("Common/overUI/tutorialMessage").activeSelf);
		var raycaster = GameObject.Find("GameRootObject/ui").GetComponent<GraphicRaycaster>();
		Assert.False(raycaster.enabled);
		// A matching drag on the board before OK plays nothing.
		int moves = Session.Instance.moves;
		var (a, b) = LevelPlayTests.FindSwap(true, NormalBlock.ColorType.None);
		Program.Drag(LevelPlayTests.Screen(a), LevelPlayTests.Screen(b));
		Engine.Run(2f);
		Assert.Equal(moves, Session.Instance.moves);

		Assert.True(Engine.Click("Common/overUI/tutorialMessage/btnConfirm"));
		Engine.Run(1f);
		Assert.False(GameObject.Find("Common/overUI").transform.Find("tutorialMessage").gameObject.activeSelf);
		Assert.True(raycaster.enabled);
		Assert.True(SaveHelper.Instance.GetBool("showed_tutorial_game_1_1"));
		Assert.Empty(Engine.Exceptions);
	}
}
