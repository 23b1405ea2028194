/*
 * Runs the game's small scripts frame by frame through `EngineLoop.Frame` and checks positions,
 * colours, fill amounts and gesture state after set frame counts. `PlayLevel` skips the tutorial,
 * seeds the random generator and starts level 1, so the tests that need a board all see the same
 * one. The numbers asserted here pin down the timing and thresholds of each tween and display
 * rule.
 */
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The game's small scripts as the engine stand-in runs them: tweens, Start/Update, swipes.
public class EngineTests
{
	/// <summary>
	/// Steps the engine `n` frames; when `n` is zero or negative it runs none.
	/// </summary>
	static void Frames (int n) {
		for (int i = 0; i < n; i++) EngineLoop.Frame();
	}

	// level 1 of the map, play started, on a seeded board
	static Main PlayLevel (Session game) {
		game.Run("cmd SkipTutorial");
		// Seed 7 keeps the board, and so the result of each swipe, the same on every run.
		UnityEngine.Random.InitState(7);
		game.Play(1);
		return TestGame.LiveMain();
	}

	[Fact]
	public void MapIndicatorBobsAndSnapsBackWhenKilled () {
		TestGame.Start();
		MapIndicator indicator = UIManager.instance.sagaMap.GetComponentInChildren<MapIndicator>();
		Transform marker = indicator.animatedTransform;
		indicator.StartAnimation();
		Frames(15);
		// After 15 frames the marker is partway up its bob. It peaks at 25 after 30 frames and is
		// back at 0 after 60.
		Assert.InRange(marker.localPosition.y, 1f, 24f);
		Frames(15);
		Assert.Equal(25f, marker.localPosition.y, 2);
		Frames(30);
		Assert.Equal(0f, marker.localPosition.y, 2);
		Frames(10);
		indicator.KillAnimation();
		Frames(10);
		// After being killed, the marker sits exactly on its parent's position.
		Assert.Equal(marker.parent.position, marker.position);
	}

	[Fact]
	public void ToggleKnobSlidesToPlusOrMinus32AfterItsTween () {
		Session game = TestGame.Start();
		game.Run("press UIManager.ShowMapMenuScreen");
		Toggle music = UIManager.instance.mapMenuScreen.GetComponent<MenuScript>().musicToggle;
		RectTransform knob = music.GetComponent<ToggleButtonScript>().switch_img.rectTransform;
		Assert.Equal(-32f, knob.anchoredPosition.x);
		music.isOn = false;
		Frames(8);
		// Halfway through the tween the knob lies between the two ends, and after 16 frames it
		// rests at +32.
		Assert.InRange(knob.anchoredPosition.x, -30f, 30f);
		Frames(8);
		Assert.Equal(32f, knob.anchoredPosition.x);
		Assert.Contains("musicToggle=on", game.Run("toggle musicToggle on"));
		Assert.Equal(-32f, knob.anchoredPosition.x);
	}

	[Fact]
	public void MovesTurnOrangeBelowFive () {
		Session game = TestGame.Start();
		NumMovesScript moves = PlayLevel(game)._numMovesScript;
		Color gray = new Color32(128, 128, 128, 255), orange = new Color32(241, 90, 34, 255);
		Assert.Equal(gray, moves.movesText.color);
		moves.setNumMoves(5);
		// A count of 5 is still gray, and one swipe that brings it to 4 turns both the count and
		// its label orange.
		Assert.Equal(gray, moves.movesText.color);
		Assert.Contains("movesText=\"4\"", game.Run("swipe up"));
		Assert.Equal(orange, moves.movesText.color);
		Assert.Equal(orange, moves.lblMovesText.color);
	}

	[Fact]
	public void ScoreFillsTheBarAndLightsStarsAtTheirShares () {
		Session game = TestGame.Start();
		ScoreScript score = PlayLevel(game)._scoreScript;
		// With a full score of 100 each score is also its fill share, so 23 lights no star, 24
		// lights one, 50 lights two and 75 lights three.
		score.fullScore = 100f;
		int[] scores = { 23, 24, 50, 75 };
		int[] stars = { 0, 1, 2, 3 };
		for (int i = 0; i < scores.Length; i++) {
			score.score = scores[i];
			EngineLoop.Frame();
			Assert.Equal(scores[i] / 100f, score.progressBarImage.fillAmount);
			string shown = game.Screen();
			Assert.Contains("scoreText=\"" + scores[i] + "\"", shown);
			if (stars[i] == 0) Assert.DoesNotContain("stars=", shown);
			else Assert.Contains("stars=" + stars[i], shown);
		}
	}

	[Fact]
	public void TouchManagerKeepsTheLastSwipeWhileEnabled () {
		PlayLevel(TestGame.Start());
		GameObject receiver = GameObject.Find("Receiver");
		TouchManager touches = receiver.GetComponent<TouchManager>();
		Assert.True(EasyTouch.RaiseSwipe(EasyTouch.SwipeType.Left));
		EasyTouch.RaiseSwipe(EasyTouch.SwipeType.Down);
		Assert.Equal(EasyTouch.SwipeType.Down, touches.gesture.swipe);
		// With the receiver deactivated, a new swipe must leave the last recorded one (Down) in
		// place.
		receiver.SetActive(false);
		EasyTouch.RaiseSwipe(EasyTouch.SwipeType.Up);
		Assert.Equal(EasyTouch.SwipeType.Down, touches.gesture.swipe);
	}
}
