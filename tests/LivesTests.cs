using Example;
using Xunit;

public class LivesTests
{
	static Session StartLevelOne () {
		Session game = TestGame.Start();
		game.Run("cmd SkipTutorial");
		game.Run("press UIManager.LoadLevelFromMap 1");
		game.Run("press UIManager.StartPlayingGame");
		return game;
	}

	[Fact]
	public void ALostLevelAndAConfirmedRestartOrExitEachCostALife () {
		Session game = StartLevelOne();
		Assert.Contains("livesText=\"5\"", game.Screen());
		Assert.Contains("livesText=\"4\"", game.Run("cmd ForceLoseLevel"));

		game.Run("press UIManager.RestartGameFromLoseScreen");
		game.Run("press UIManager.StartPlayingGame");
		game.Run("swipe up");
		game.Run("press UIManager.ShowGameMenuScreenButtonPress");
		Assert.Contains("[ConfirmExitLevelDialog]", game.Run("press UIManager.RestartGameFromGameMenuScreen"));
		string screen = game.Run("press UIManager.ShowSagaMapFromConfirmExitLevelDialog");
		Assert.Contains("[startScreen]", screen);
		Assert.Contains("livesText=\"3\"", screen);

		game.Run("press UIManager.StartPlayingGame");
		game.Run("swipe up");
		game.Run("press UIManager.ShowGameMenuScreenButtonPress");
		Assert.Contains("[ConfirmExitLevelDialog]", game.Run("press UIManager.ShowSagaMapFromGameMenuScreen"));
		screen = game.Run("press UIManager.ShowSagaMapFromConfirmExitLevelDialog");
		Assert.Contains("[sagaMap]", screen);
		Assert.Contains("livesText=\"2\"", screen);
		Assert.Equal(2, MyPlayerPrefs.GetInt("Lives"));
	}

	[Fact]
	public void WithNoLifeLeftPlayOpensTheBuyLivesDialog () {
		Session game = TestGame.Start();
		game.Run("cmd SkipTutorial");
		game.Run("cmd SetLivesToZero");
		game.Run("press UIManager.LoadLevelFromMap 1");
		string screen = game.Run("press UIManager.StartPlayingGame");
		Assert.Contains("[BuyLivesDialog]", screen);
		Assert.Contains("[startScreen]", screen);
		Assert.DoesNotContain("[topUI]", screen);
	}

	[Fact]
	public void LivesComeBackOneEveryTwentyMinutesOfPlay () {
		Session game = TestGame.Start();
		Assert.Contains("TxtcounterObject=\"19:5", game.Run("cmd SetLivesToZero"));
		// ten times as fast: two minutes of frames are twenty minutes of play
		UnityEngine.Time.timeScale = 10f;
		string screen = game.Run("wait 60");
		Assert.Contains("TxtcounterObject=\"09:", screen);
		Assert.Contains("livesText=\"0\"", screen);
		screen = game.Run("wait 60");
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
