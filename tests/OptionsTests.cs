/*
 * Checks the option toggles, the version and player id shown in the menus, the one-time rating
 * request and the feedback dialog, all through game sessions. Each toggle is checked three ways:
 * by the menu text, by the live UIManager fields it drives, and by the Options collection string
 * in the prefs.
 */
using System;
using System.IO;
using System.Reflection;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTests
{
	static UIManager UI () {
		return UIManager.instance;
	}

	// true when the shown preview's sprite is the colour-blind resource of its gem (type_colour)
	static bool ColourBlindPreview () {
		// Two preview images take turns, and the one scaled above half is taken to be the one on
		// show.
		GameObject shown = UI().nextImageA.transform.localScale.x > 0.5f ? UI().nextImageA : UI().nextImageB;
		Sprite sprite = shown.GetComponent<Image>().sprite;
		// Strips "(Clone)" from the sprite name so it matches the resource path, then compares
		// textures so that a copied sprite still matches its resource.
		return sprite.texture == Resources.Load<Sprite>("SeaTilesAnimals/" + sprite.name.Replace("(Clone)", "")).texture;
	}

	[Fact]
	public void TogglesAreSavedShownInBothMenusAndRestored () {
		Session game = TestGame.OnMap();
		// a new player starts with music and sound on and colour-blind mode off
		Assert.Contains("musicToggle=on sfxToggle=on colorBlindToggle=off", game.Run("press UIManager.ShowMapMenuScreen"));
		game.Run("toggle musicToggle off");
		// The second toggle's text now shows sound off, and SFX is saved after Music, in the order
		// the options were set.
		Assert.Contains("musicToggle=off sfxToggle=off colorBlindToggle=off", game.Run("toggle sfxToggle off"));
		Assert.True(UI().musicAudioSource.mute);
		Assert.False(UI().areSFXon);
		Assert.Equal("Music:0;SFX:0;", MyPlayerPrefs.GetString("Options"));

		game = TestGame.Restart();
		game.Play(1);
		Assert.True(UI().musicAudioSource.mute);
		Assert.False(UI().areSFXon);
		Assert.False(ColourBlindPreview());
		Assert.Contains("musicToggle=off sfxToggle=off colorBlindToggle=off", game.Run("press UIManager.ShowGameMenuScreenButtonPress"));

		game.Run("toggle colorBlindToggle on");
		game.Run("press UIManager.HideGameMenuScreenButtonPress");
		// A move brings up a new preview made after the toggle, so it should show the colour-blind
		// sprite.
		game.Run("swipe down");
		Assert.True(ColourBlindPreview());
		// the next gem, made in colour-blind mode, shows its symbol
		GameObject nextGem = (GameObject)typeof(Main).GetField("nextGem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TestGame.LiveMain());
		Assert.True(nextGem.transform.GetChild(0).gameObject.activeSelf);
		Assert.Equal("Music:0;SFX:0;ColorBlind:1;", MyPlayerPrefs.GetString("Options"));
	}

	[Fact]
	public void MenusShowVersionAndPlayerIdAndOnlyANewerVersionIsSaved () {
		TestGame.Start();
		MyPlayerPrefs.SetString("BundleVersion", "0.9");
		MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
		Session game = TestGame.Restart();
		// The stored 0.9 is older than the running 1.0, so the menu shows 1.0 and that value is
		// written back.
		Assert.Contains("versionText=\"version: 1.0\" userIDText=\"player ID: PF000001\"", game.Run("press UIManager.ShowMapMenuScreen"));
		Assert.Equal("1.0", MyPlayerPrefs.GetString("BundleVersion"));

		// A stored version newer than the running one is kept as it is.
		MyPlayerPrefs.SetString("BundleVersion", "1.10");
		MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
		game = TestGame.Restart();
		Assert.Contains("versionText=\"version: 1.10\"", game.Run("press UIManager.ShowMapMenuScreen"));
		Assert.Equal("1.10", MyPlayerPrefs.GetString("BundleVersion"));
	}

	[Fact]
	public void AWinFromMapLevelEightOnAsksForARatingOnce () {
		Session game = TestGame.OnMap();
		game.Run("cmd UnlockAllLevels");
		game.Play(8);
		game.Run("cmd ForceWinLevel");
		Assert.Contains("[enjoymentDialog]", game.Run("press UIManager.ShowSagaMapFromWinScreen"));
		Assert.Contains("[ratingsDialog]", game.Run("press UIManager.ShowRatingsDialog"));
		Assert.DoesNotContain("Dialog]", game.Run("press UIManager.HideRatingsDialog true"));
		// Confirming the rating opens exactly one store URL and marks the player as asked.
		Assert.StartsWith("market://details?id=", Assert.Single(Application.OpenedURLs));
		Assert.Equal(1, MyPlayerPrefs.GetCollectionInt("Options", MyPlayerPrefs.OPTION_ASKED_FOR_RATING));

		game = TestGame.Restart();
		game.Play(8);
		game.Run("cmd ForceWinLevel");
		// With the flag saved, the same win after a restart skips the enjoyment dialog.
		Assert.DoesNotContain("[enjoymentDialog]", game.Run("press UIManager.ShowSagaMapFromWinScreen"));
	}

	[Fact]
	public void FeedbackIsSentOnlyWithAText () {
		Session game = TestGame.OnMap();
		game.Run("press UIManager.ShowMapMenuScreen");
		Assert.Contains("[feedbackDialog] feedbackDialogTitle=\"Tell Us What We Could Improve\"", game.Run("press UIManager.ShowFeedbackDialogFromMenu"));
		StringWriter log = new StringWriter();
		TextWriter stderr = Console.Error;
		// Error output is captured so the logged events can be checked. It is put back in the
		// finally block so that a failing step does not leave it redirected.
		Console.SetError(log);
		string empty, sent;
		try {
			empty = game.Run("press UIManager.HideFeedbackDialog true");
			game.Run("input too many ads");
			sent = game.Run("press UIManager.HideFeedbackDialog true");
		} finally {
			Console.SetError(stderr);
		}
		Assert.Contains("warningText=\"Please write your feedback first.\"", empty);
		Assert.Contains("[feedbackSentDialog]", sent);
		Assert.DoesNotContain("[feedbackDialog]", sent);
		// Each log line must appear exactly once, so one send reports the feedback once.
		Assert.Single(log.ToString().Split('\n'), l => l.Contains("feedbackDialog_yes_pressed {feedback=too many ads}"));
		Assert.Single(log.ToString().Split('\n'), l => l.StartsWith("Crashlytics exception UserFeedback: too many ads"));
	}
}
