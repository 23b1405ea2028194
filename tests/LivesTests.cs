/*
 * Tests the lives count, checked both in the printed livesText and in the saved "Lives" value. It
 * checks which actions cost a life, what play does at zero lives, how lives come back over time,
 * and the console commands that set them. A run starts with five lives.
 */
using Example;
using Xunit;

public class LivesTests
{
	[Fact]
	public void ALostLevelAndAConfirmedRestartOrExitEachCostALife () {
		Session game = TestGame.Playing();
		Assert.Contains("livesText=\"5\"", game.Screen());
		Assert.Contains("livesText=\"4\"", game.Run("cmd ForceLoseLevel"));

		game.Run("press UIManager.RestartGameFromLoseScreen");
		game.MenuAfterAMove();
		Assert.Contains("[ConfirmExitLevelDialog]", game.Run("press UIManager.RestartGameFromGameMenuScreen"));
		// Confirming goes on with the action that opened the dialog: after a restart, the start
		// screen opens, not the map.
		string screen = game.Run("press UIManager.ShowSagaMapFromConfirmExitLevelDialog");
		Assert.Contains("[startScreen]", screen);
		Assert.Contains("livesText=\"3\"", screen);

		game.MenuAfterAMove();
		Assert.Contains("[ConfirmExitLevelDialog]", game.Run("press UIManager.ShowSagaMapFromGameMenuScreen"));
		screen = game.Run("press UIManager.ShowSagaMapFromConfirmExitLevelDialog");
		Assert.Contains("[sagaMap]", screen);
		Assert.Contains("livesText=\"2\"", screen);
		Assert.Equal(2, MyPlayerPrefs.GetInt("Lives"));
	}

	[Fact]
	public void WithNoLifeLeftPlayOpensTheBuyLivesDialog () {
		Session game = TestGame.OnMap();
		game.Run("cmd SetLivesToZero");
		string screen = game.Play(1);
		Assert.Contains("[BuyLivesDialog]", screen);
		Assert.Contains("[startScreen]", screen);
		Assert.DoesNotContain("[topUI]", screen);
	}

	[Fact]
	public void LivesComeBackOneEveryTwentyMinutesOfPlay () {
		Session game = TestGame.Start();
		// The counter starts just under twenty minutes at the moment the lives reach zero.
		Assert.Contains("TxtcounterObject=\"19:5", game.Run("cmd SetLivesToZero"));
		// ten times as fast: two minutes of frames are twenty minutes of play
		UnityEngine.Time.timeScale = 10f;
		// Sixty seconds at timeScale 10 are ten minutes of play, taking the counter from 19:5x
		// down to 09:xx.
		string screen = game.Run("wait 60");
		Assert.Contains("TxtcounterObject=\"09:", screen);
		Assert.Contains("livesText=\"0\"", screen);
		screen = game.Run("wait 60");
		// The second ten minutes bring back one life, and the counter starts again at 19.
		Assert.Contains("TxtcounterObject=\"19:", screen);
		Assert.Contains("livesText=\"1\"", screen);
		Assert.Equal(1, MyPlayerPrefs.GetInt("Lives"));
	}

	[Fact]
	public void ConsoleCommandsSetTheLivesToZeroAndAddOne () {
		Session game = TestGame.Start();
		Assert.Contains("livesText=\"0\"", game.Run("cmd SetLivesToZero"));
		Assert.Equal(0, MyPlayerPrefs.GetInt("Lives"));
		Assert.Contains("livesText=\"1\"", game.Run("cmd AddOneLife"));
		Assert.Equal(1, MyPlayerPrefs.GetInt("Lives"));
	}
}
