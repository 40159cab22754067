/*
 * Checks level data two ways: Session's GetLevelConfig turns level 1 into a Config.Level with its
 * moves, goal and one page of typed cells, and Common.ValidateJson accepts the level text as
 * shipped but gives null after a one-space edit or with its last line cut off.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// Level files load through Session into the Config model, and only when their md5 line matches.
/// </summary>
[Collection("game")]
public class LevelDataTests
{
	readonly GameFixture _game;
	public LevelDataTests(GameFixture game) { _game = game; }

	[Fact]
	public void LevelFileLoadsIntoPagesCellsAndGoal()
	{
		_game.ToLobby();
		Config.Level level = Session.Instance.GetLevelConfig(1, Session.LevelMode.Normal);
		Assert.Equal("1", level.path);
		Assert.Equal(20, level.moves);
		Assert.Equal(10, level.goal.Get("block_r"));
		Config.Page page = Assert.Single(level.pages);
		Assert.Equal(Config.BlockType.Block, page.blocks[1, 1].blockType);
		// Row 12 lies past the 11 rows the play tests use, yet the page holds cells there.
		Assert.Equal(Config.BlockType.Maker, page.blocks[1, 12].blockType);
		Assert.Equal(Config.BlockType.Empty, page.blocks[0, 0].blockType);
		// A level with no file gives null rather than throwing.
		Assert.Null(Session.Instance.GetLevelConfig(999, Session.LevelMode.Normal));
	}

	[Fact]
	public void TamperedLevelTextFailsItsHashCheck()
	{
		string text = Resources.Load<TextAsset>("levels/1").text;
		Assert.NotNull(Common.ValidateJson(text, "AndroidIOSWeb"));
		Assert.Null(Common.ValidateJson(text.Replace("\"moves\"", " \"moves\""), "AndroidIOSWeb"));
		Assert.Null(Common.ValidateJson(text.Substring(0, text.LastIndexOf('\n')), "AndroidIOSWeb"));
	}
}
