/*
 * Logs analytics calls instead of sending them: each public method writes one Debug.Log line, and
 * Describe flattens dictionary parameters into comma-separated key=value pairs.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Analytics without an analytics service: every event is written to the log with its parameters.
/// </summary>
public static class AnalyticsManager {

	public static void logEventWithParameters (string eventName, Dictionary<string, string> parameters) {
		Debug.Log ("Analytics event: " + eventName + " {" + Describe (parameters) + "}");
	}

	public static void logUserProperties (Dictionary<string, object> properties) {
		Debug.Log ("Analytics user properties: {" + Describe (properties) + "}");
	}

	public static void logRevenueEvent (string itemId, int quantity, double price) {
		// The invariant culture keeps the decimal point a dot whatever the device's locale.
		Debug.Log ("Analytics revenue: " + itemId + " x" + quantity + " at " + price.ToString (CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// A null dictionary gives an empty string, so the line shows "{}".
	/// </summary>
	static string Describe<T> (Dictionary<string, T> values) {
		List<string> pairs = new List<string> ();
		if (values != null) {
			foreach (KeyValuePair<string, T> pair in values) {
				pairs.Add (pair.Key + "=" + pair.Value);
			}
		}
		return string.Join (", ", pairs);
	}
}
