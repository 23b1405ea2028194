/*
 * Checks the tutorial in three parts: the intro steps run from Play to the end screen, finishing
 * saves completion and opens the map, and some map levels open a practice scene first. Scenes are
 * identified by the number in the screen text. The intro runs in scenes 1 to 4, and map level n's
 * own start screen is scene n + 7.
 */
using Example;
using UnityEngine;
using Xunit;

public class TutorialTests
{
	// the rows and the next gem, without Main's state (an idle hint may come and go)
	static string Board (string screen) {
		// Keeps only the text after the line containing "board", so the state on that line does
		// not affect comparisons. A screen without "board" makes this call throw.
		return screen.Substring(screen.IndexOf("\n", screen.IndexOf("board")));
	}

	static Session AtEndOfTutorial () {
		Session game = TestGame.Start();
		game.Run("press UIManager.ShowSagaMapFromPlayScreen");
		// Four forced wins carry the session through tutorial scenes 1 to 4 to the end screen.
		for (int step = 1; step <= 4; step++) game.Run("cmd ForceWinLevel");
		return game;
	}

	[Fact]
	public void PlayWithoutACompletedTutorialRunsTheIntroStepsToTheEndScreen () {
		Session game = TestGame.Start();
		// A fixed seed keeps the starting board the same, so it can be compared before and after
		// moves.
		UnityEngine.Random.InitState(1);
		string screen = game.Run("press UIManager.ShowSagaMapFromPlayScreen");
		Assert.Contains("scene 1\n[tutorialUI]", screen);
		Assert.Contains("tutorialText=\"Tutorial 1: swipe to slide the tiles; line up 3 of a colour.\"", screen);
		foreach (string hidden in new[] { "[startScreen]", "[winScreen]", "[loseScreen]", "[topUI]", "[sagaMap]" })
			Assert.DoesNotContain(hidden, screen);
		// With only up allowed, a left swipe must leave the board unchanged.
		TestGame.LiveMain().tutorialAllowedDirections = new[] { Main.Direction.up };
		Assert.Equal(Board(screen), Board(game.Run("left")));
		Assert.NotEqual(Board(screen), Board(game.Run("up")));
		// any win or loss moves on to the next step
		Assert.Contains("scene 2\n[tutorialUI]", game.Run("cmd ForceWinLevel"));
		Assert.Contains("scene 3\n[tutorialUI]", game.Run("cmd ForceLoseLevel"));
		screen = game.Run("cmd ForceWinLevel");
		Assert.Contains("scene 4\n[topUI] movesText=", screen);
		Assert.False(UIManager.instance.topUIMenuButton.activeSelf);
		screen = game.Run("cmd ForceWinLevel");
		Assert.Contains("[endTutorialScreen]", screen);
		Assert.DoesNotContain("board", screen);
		// Reaching the end screen alone does not save completion.
		Assert.False(MyPlayerPrefs.HasKey("TutorialCompleted"));
	}

	[Fact]
	public void FinishingTheTutorialSavesItAndOpensTheMapAndLaterPlayGoesThere () {
		string screen = AtEndOfTutorial().Run("press UIManager.TutorialCompleted");
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked, next available 1", screen);
		Assert.DoesNotContain("[endTutorialScreen]", screen);
		Session game = TestGame.Restart();
		Assert.Equal(1, MyPlayerPrefs.GetInt("TutorialCompleted"));
		// Completion also stores HighestLevelWon as 7, which the map shows as only level 1
		// unlocked.
		Assert.Equal(7, MyPlayerPrefs.GetInt("HighestLevelWon"));
		Assert.Contains("scene 0\n[sagaMap] 60 levels, 1 unlocked", game.Run("press UIManager.ShowSagaMapFromPlayScreen"));
		game.Run("press UIManager.ShowMapMenuScreenButtonPress");
		screen = game.Run("press UIManager.LoadTutorial true");
		Assert.Contains("scene 1\n[tutorialUI]", screen);
		Assert.Contains("tutorialText=\"Tutorial 1:", screen);
	}

	[Fact]
	public void MapLevelsSevenNineAndTwentyOnePlayTheirPracticeSceneFirst () {
		Session game = TestGame.OnMap();
		foreach (int[] level in new[] { new[] { 7, 5 }, new[] { 9, 6 }, new[] { 21, 7 } }) {
			string screen = game.Run("press UIManager.LoadLevelFromMap " + level[0]);
			Assert.Contains("scene " + level[1] + "\n[tutorialUI]", screen);
			Assert.DoesNotContain("[startScreen]", screen);
			screen = game.Run("cmd ForceWinLevel");
			// Winning the practice scene leads to the level's own start screen; for example, level
			// 9 goes to scene 16.
			Assert.Contains("scene " + (level[0] + 7) + "\n[startScreen]", screen);
			Assert.Contains("levelNumText=\"Level " + level[0] + "\"", screen);
			game.Run("press UIManager.ShowSagaMapFromStartScreen");
		}
	}
}
