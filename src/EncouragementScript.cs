using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pops up praise for a good turn, or a given text, for one second. Main checks whether it is
/// showing and then waits 1.25 s, so it must be gone by then; a new call starts the second again.
/// </summary>
public class EncouragementScript : MonoBehaviour {

	public enum EncouragementLevel
	{
		low,
		medium,
		high,
		manual
	}

	public Text encouragementText;
	public float showSeconds = 1f;

	private int showCount;

	public void ShowEncouragement (EncouragementLevel level, string text) {
		if (level == EncouragementLevel.low) {
			text = "Good";
		} else if (level == EncouragementLevel.medium) {
			text = "Great";
		} else if (level == EncouragementLevel.high) {
			text = "Excellent";
		}
		this.encouragementText.text = text;
		this.gameObject.SetActive (true);
		if (this.gameObject.activeInHierarchy) {
			this.showCount++;
			StartCoroutine (this.HideAfterDelay (this.showCount));
		}
	}

	IEnumerator HideAfterDelay (int shownAs) {
		yield return new WaitForSeconds (this.showSeconds);
		// Only the latest call hides the panel; an earlier one finds the count moved on.
		if (shownAs == this.showCount) {
			this.gameObject.SetActive (false);
		}
	}
}
