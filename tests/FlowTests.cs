/*
 * Checks how screens lead to one another: the boot play menu, the saga map, a level's start, win
 * and lose screens, the game menu and the confirm dialog. It also checks how a win moves the map's
 * indicator. A level is played, and Run's screen text is read; its "scene N" line shows which
 * scene is loaded, with level 1 printed as scene 8 and level 60 as scene 67. PlayingLevelOne seeds
 * Random before playing. WonLevelOne builds on it and forces a win with the full score, which
 * later tests use as saved progress.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class FlowTests
{
	static LevelButtonScript LevelButton (int level) {
		// A button is found by its name "level" plus the number. First throws when there is no
		// such button.
		return UIManager.instance.sagaMap.GetComponent<SagaMapScript>().levelButtons.First(b => b.name == "level" + level).GetComponent<LevelButtonScript>();
	}

	// the indicator stands 20 above the button of the highest open level
	static void AssertIndicatorOn (int level) {
		Assert.Equal(LevelButton(level).transform.localPosition.y + 20f, UIManager.instance.sagaMap.GetComponent<SagaMapScript>().mapIndicator.transform.localPosition.y);
	}

	static Session PlayingLevelOne () {
		Session game = TestGame.OnMap();
		// Seeding Unity's Random makes whatever level 1 draws the same from run to run.
		UnityEngine.Random.InitState(1);
		game.Play(1);
		return game;
	}

	// a first win of level 1 with the full score: three stars
	static Session WonLevelOne () {
		Session game = PlayingLevelOne();
		// Setting the score to fullScore before the forced win gives three stars, which the map
		// later prints as 1:***.
		TestGame.LiveMain()._scoreScript.score = (int)TestGame.LiveMain()._scoreScript.fullScore;
		Assert.Contains("[winScreen]", game.Run("cmd ForceWinLevel"));
		return game;
	}

	[Fact]
	public void BootOpensASavedGameWhereItWasLeftAndPlayShowsTheMap () {
		// This session is discarded; Restart boots again from what the win saved.
		WonLevelOne();
		Session game = TestGame.Restart();
		string screen = game.Screen();
		Assert.Contains("[playMenuScreen]", screen);
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked, next available 2, stars 1:***", screen);
		AssertIndicatorOn(2);
		screen = game.Run("press UIManager.ShowSagaMapFromPlayScreen");
		Assert.Contains("scene 0\n[sagaMap] 60 levels, 2 unlocked", screen);
		Assert.DoesNotContain("[playMenuScreen]", screen);
	}

	[Fact]
	public void AnOpenLevelButtonLoadsItsStartScreenAndPlayBeginsALockedOneDoesNothing () {
		Session game = TestGame.OnMap();
		// Level 2 is still locked, so the press leaves the map scene (scene 0) loaded.
		LevelButton(2).OnPress();
		Assert.Contains("scene 0\n[sagaMap]", game.Run("wait 0"));
		LevelButton(1).OnPress();
		// The loading screen is shown at once, before any frame has run.
		Assert.True(UIManager.instance.loadingScreenToGame.activeSelf);
		string screen = game.Run("wait 0");
		Assert.Contains("scene 8\n[startScreen]", screen);
		Assert.Contains("levelNumText=\"Level 1\"", screen);
		Main main = TestGame.LiveMain();
		// Only colours with a goal above zero are expected on the start screen.
		for (int i = 0; i < Scenes.Colours.Length; i++)
			if (main.goalNumGems[i] > 0) Assert.Contains("goalTexts_" + Scenes.Colours[i] + "=\"" + main.goalNumGems[i] + "\"", screen);
		screen = game.Run("press UIManager.StartPlayingGame");
		Assert.DoesNotContain("[startScreen]", screen);
		Assert.Contains("[topUI] movesText=\"" + main.goalNumMoves + "\"", screen);
		Assert.Contains("board 6x6, state noInput", screen);
	}

	[Fact]
	public void TheWinLoseStartAndGameMenuScreensLeadToTheMapWhereAFirstWinOpensTheNextLevel () {
		Session game = WonLevelOne();
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked, next available 2, stars 1:***", game.Run("press UIManager.ShowSagaMapFromWinScreen"));
		AssertIndicatorOn(2);
		game.Run("press UIManager.LoadLevelFromMap 2");
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked", game.Run("press UIManager.ShowSagaMapFromStartScreen"));
		game.Play(2);
		game.Run("cmd ForceLoseLevel");
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked", game.Run("press UIManager.ShowSagaMapFromLoseScreen"));
		game.Play(2);
		game.Run("press UIManager.ShowGameMenuScreenButtonPress");
		// no move made: straight to the map, no confirmation
		string screen = game.Run("press UIManager.ShowSagaMapFromGameMenuScreen");
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked", screen);
		Assert.DoesNotContain("[ConfirmExitLevelDialog]", screen);
		Assert.DoesNotContain("board", screen);
	}

	[Fact]
	public void TheGameMenuPausesPlayUntilItCloses () {
		Session game = PlayingLevelOne();
		string screen = game.Run("press UIManager.ShowGameMenuScreenButtonPress");
		Assert.Contains("[menuScreen]", screen);
		Assert.Contains("btn_restart=\"Restart\"", screen);
		Assert.Contains("state paused", screen);
		// While the menu is open there is no swipe listener, so Run returns an error line instead
		// of a screen.
		Assert.StartsWith("error: no swipe listener", game.Run("swipe up"));
		screen = game.Run("press UIManager.HideGameMenuScreenButtonPress");
		Assert.DoesNotContain("[menuScreen]", screen);
		Assert.Contains("state noInput", screen);
		// The back key opens the game menu when it is closed and closes it when it is open.
		Assert.Contains("state paused", game.Run("back"));
		Assert.Contains("state noInput", game.Run("back"));
	}

	[Fact]
	public void RestartFromTheWinScreenIsAtOnceFromTheGameMenuAfterAMoveItAsksFirst () {
		Session game = WonLevelOne();
		string screen = game.Run("press UIManager.RestartGameFromWinScreen");
		Assert.Contains("scene 8\n[startScreen]", screen);
		Assert.Contains("levelNumText=\"Level 1\"", screen);
		// After a move, restarting from the game menu asks for confirmation, unlike the restart
		// from the win screen above.
		game.MenuAfterAMove();
		Assert.Contains("[ConfirmExitLevelDialog] btn_toMap=\"Restart Level\"", game.Run("press UIManager.RestartGameFromGameMenuScreen"));
		// Closing the dialog goes back to the same board and costs no life; the count stays at 5.
		screen = game.Run("press UIManager.HideConfirmExitLevelDialog");
		Assert.DoesNotContain("[ConfirmExitLevelDialog]", screen);
		Assert.Contains("board 6x6", screen);
		Assert.Contains("livesText=\"5\"", screen);
		Assert.Contains("[ConfirmExitLevelDialog] btn_toMap=\"Exit to Map\"", game.Run("press UIManager.ShowSagaMapFromGameMenuScreen"));
	}

	[Fact]
	public void TheMapMenuOpensAndClosesByItsButtonOrTheBackKey () {
		Session game = TestGame.OnMap();
		Assert.Contains("[mapMenuScreen]", game.Run("press UIManager.ShowMapMenuScreenButtonPress"));
		Assert.DoesNotContain("[mapMenuScreen]", game.Run("press UIManager.HideMapMenuScreenButtonPress"));
		// the back key is read by a level's Main: once a level has loaded
		game.Run("press UIManager.LoadLevelFromMap 1");
		game.Run("press UIManager.ShowSagaMapFromStartScreen");
		// The first back press opens the map menu over the map and the second closes it.
		string screen = game.Run("back");
		Assert.Contains("[sagaMap]", screen);
		Assert.Contains("[mapMenuScreen]", screen);
		screen = game.Run("back");
		Assert.Contains("[sagaMap]", screen);
		Assert.DoesNotContain("[mapMenuScreen]", screen);
	}

	[Fact]
	public void NextLevelLoadsTheFollowingLevelUpToTheLast () {
		Session game = WonLevelOne();
		Assert.Contains("levelNumText=\"Level 2\"", game.Run("press UIManager.LoadNextLevel"));
		// the map opens the level after the one won, not after the one loaded
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked, next available 2", game.Run("press UIManager.ShowSagaMapFromStartScreen"));
		AssertIndicatorOn(2);
		// Level 60 is the last, so LoadNextLevel loads level 60 again rather than going past it.
		game.Run("cmd UnlockAllLevels");
		game.Play(60);
		game.Run("cmd ForceWinLevel");
		string screen = game.Run("press UIManager.LoadNextLevel");
		Assert.Contains("scene 67\n[startScreen]", screen);
		Assert.Contains("levelNumText=\"Level 60\"", screen);
	}

	[Fact]
	public void WhenLoggedInTheStartScreenWaitsForTheNewLevel () {
		// This Facebook user has no friends, so logging in adds no friends' data.
		Session game = TestGame.OnMap("{ \"facebook\": { \"users\": [ { \"id\": \"fb-1\", \"name\": \"Ann\" } ] } }");
		game.Run("press BackEndManager.FBLogInLogOutFromPlayScreen");
		game.Run("press UIManager.LoadLevelFromMap 1");
		game.Run("press UIManager.ShowSagaMapFromStartScreen");
		// The call is made directly and only one frame is stepped, so the start screen is checked
		// before level 2 has loaded. It must be hidden at that point, not still showing level 1.
		UIManager.instance.LoadLevelFromMap(2);
		EngineLoop.Frame(Session.Step);
		Assert.False(UIManager.instance.startScreen.activeSelf);
		Assert.Contains("levelNumText=\"Level 2\"", game.Run("wait 0"));
	}
}
