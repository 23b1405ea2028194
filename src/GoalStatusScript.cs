using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The top bar's goals: for each colour with a goal, how many are left to clear (never below 0).
/// Main shares its arrays and counts cleared gems in place, so the numbers refresh every frame.
/// </summary>
public class GoalStatusScript : MonoBehaviour {

	public int[] goalNumGems;
	public int[] numClearedGems;

	public Text[] goalTexts;
	public Image[] goalIcons;

	void Update () {
		this.ShowGoalsLeft ();
	}

	public void InitializeGoalStatus () {
		// Each icon takes the sprite of the level's gem of that colour.
		GameObject mainObject = GameObject.FindGameObjectWithTag ("MainGameObject");
		GameObject[] gems = mainObject != null && mainObject.GetComponent<Main> () != null ? mainObject.GetComponent<Main> ()._listOfGems : null;
		for (int i = 0; gems != null && this.goalIcons != null && i < this.goalIcons.Length && i < gems.Length; i++) {
			SpriteRenderer gemRenderer = gems[i].GetComponent<SpriteRenderer> ();
			if (gemRenderer != null) {
				this.goalIcons[i].sprite = gemRenderer.sprite;
			}
		}
		this.ShowGoalsLeft ();
	}

	void ShowGoalsLeft () {
		for (int i = 0; this.goalTexts != null && i < this.goalTexts.Length; i++) {
			bool hasGoal = this.goalNumGems != null && i < this.goalNumGems.Length && this.goalNumGems[i] > 0;
			int cleared = this.numClearedGems != null && i < this.numClearedGems.Length ? this.numClearedGems[i] : 0;

			this.goalTexts[i].gameObject.SetActive (hasGoal);
			if (this.goalIcons != null && i < this.goalIcons.Length) {
				this.goalIcons[i].gameObject.SetActive (hasGoal);
			}
			if (hasGoal) {
				this.goalTexts[i].text = Mathf.Max (0, this.goalNumGems[i] - cleared).ToString ();
			}
		}
	}
}
