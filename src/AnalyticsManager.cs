using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Analytics without an analytics service: every event is written to the log with its parameters.
/// Nothing here ever throws into the game.
/// </summary>
public static class AnalyticsManager {

	public static void logEventWithParameters (string eventName, Dictionary<string, string> parameters) {
		try {
			string text = string.Empty;
			if (parameters != null) {
				foreach (KeyValuePair<string, string> parameter in parameters) {
					text += (text.Length > 0 ? ", " : string.Empty) + parameter.Key + "=" + parameter.Value;
				}
			}
			Debug.Log ("Analytics event: " + eventName + " {" + text + "}");
		} catch (Exception) {
		}
	}

	public static void logUserProperties (Dictionary<string, object> properties) {
		try {
			string text = string.Empty;
			if (properties != null) {
				foreach (KeyValuePair<string, object> property in properties) {
					text += (text.Length > 0 ? ", " : string.Empty) + property.Key + "=" + property.Value;
				}
			}
			Debug.Log ("Analytics user properties: {" + text + "}");
		} catch (Exception) {
		}
	}

	public static void logRevenueEvent (string itemId, int quantity, double price) {
		try {
			Debug.Log ("Analytics revenue: " + itemId + " x" + quantity + " at " + price.ToString (System.Globalization.CultureInfo.InvariantCulture));
		} catch (Exception) {
		}
	}
}
