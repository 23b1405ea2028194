using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Reflection;
using Example;

/// <summary>
/// Starts the game as a new run of the example would: fresh PlayerPrefs and server files, the game's static state
/// as a new process has it, the store unpaid.
/// </summary>
static class TestGame
{
	public static string Dir;

	public static Session Start (string servicesJson = null, bool online = true) {
		Dir = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Dir);
		StandInSettings.PlayerPrefsFile = Path.Combine(Dir, "playerprefs.json");
		StandInSettings.ServicesFile = Path.Combine(Dir, "services.json");
		if (servicesJson != null) File.WriteAllText(StandInSettings.ServicesFile, servicesJson);
		StandInSettings.DeviceId = "device-test";
		StandInSettings.FacebookUser = "fb-1";
		StandInSettings.Online = online;
		return Restart();
	}

	// A second run on the same files, as a player starting the game again.
	public static Session Restart () {
		ResetStatics();
		Soomla.Store.SoomlaStore.SetPaidForTest(false);
		Session session = new Session();
		session.Start();
		return session;
	}

	// A fresh run past the tutorial: the map.
	public static Session OnMap (string servicesJson = null, bool online = true) {
		Session game = Start(servicesJson, online);
		game.Run("cmd SkipTutorial");
		return game;
	}

	// A fresh run past the tutorial, map level 1 loaded and its play started.
	public static Session Playing (bool online = true) {
		Session game = OnMap(online: online);
		game.Play(1);
		return game;
	}

	// Map level n loaded from the map and its play started: the screen then.
	public static string Play (this Session game, int level) {
		game.Run("press UIManager.LoadLevelFromMap " + level);
		return game.Run("press UIManager.StartPlayingGame");
	}

	// From a level's start screen: play started, one move made, the game menu open.
	public static void MenuAfterAMove (this Session game) {
		game.Run("press UIManager.StartPlayingGame");
		game.Run("swipe up");
		game.Run("press UIManager.ShowGameMenuScreenButtonPress");
	}

	public static Main LiveMain () {
		return UnityEngine.GameObject.FindGameObjectWithTag("MainGameObject").GetComponent<Main>();
	}

	// The static fields of the game and its stand-ins as a new process has them, taken before any test runs.
	static readonly List<KeyValuePair<FieldInfo, object>> fresh = new List<KeyValuePair<FieldInfo, object>>();

	[ModuleInitializer]
	internal static void TakeFreshStatics () {
		foreach (Assembly assembly in new[] { typeof(Main).Assembly, typeof(StandInSettings).Assembly })
			foreach (Type type in assembly.GetTypes())
				if (!type.ContainsGenericParameters && !(type.Namespace ?? "").StartsWith("UnityEngine") && !(type.Namespace ?? "").StartsWith("DG."))
					foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
						if (!field.IsLiteral && field.DeclaringType != typeof(StandInSettings))
							fresh.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
	}

	// Scalars go back to their first values; collections and JSON trees start again empty.
	static void ResetStatics () {
		foreach (var entry in fresh) {
			object value = entry.Value;
			if (value is IDictionary || value is IList || value is SimpleJSON.JSONNode) {
				if (entry.Key.IsInitOnly) {
					if (entry.Key.GetValue(null) is IDictionary d) d.Clear();
					else if (entry.Key.GetValue(null) is IList l && !l.IsFixedSize) l.Clear();
					continue;
				}
				if (!(value is Array)) value = Activator.CreateInstance(value.GetType());
			}
			if (!entry.Key.IsInitOnly) entry.Key.SetValue(null, value);
		}
	}
}
