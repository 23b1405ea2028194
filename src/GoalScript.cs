using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The start screen's goals: the level title (set by UIManager) and, for each colour with a goal,
/// how many gems of it to clear.
/// </summary>
public class GoalScript : MonoBehaviour {

	public int[] goalNumGems;
	public Text levelNumText;

	public Text[] goalTexts;
	public Image[] goalIcons;

	void OnEnable () {
		// Each icon takes the sprite of the level's gem of that colour.
		GameObject mainObject = GameObject.FindGameObjectWithTag ("MainGameObject");
		GameObject[] gems = mainObject != null && mainObject.GetComponent<Main> () != null ? mainObject.GetComponent<Main> ()._listOfGems : null;
		for (int i = 0; gems != null && this.goalIcons != null && i < this.goalIcons.Length && i < gems.Length; i++) {
			SpriteRenderer gemRenderer = gems[i].GetComponent<SpriteRenderer> ();
			if (gemRenderer != null) {
				this.goalIcons[i].sprite = gemRenderer.sprite;
			}
		}
		this.ShowGoals ();
	}

	void Update () {
		this.ShowGoals ();
	}

	void ShowGoals () {
		for (int i = 0; this.goalTexts != null && i < this.goalTexts.Length; i++) {
			bool hasGoal = this.goalNumGems != null && i < this.goalNumGems.Length && this.goalNumGems[i] > 0;

			this.goalTexts[i].gameObject.SetActive (hasGoal);
			if (this.goalIcons != null && i < this.goalIcons.Length) {
				this.goalIcons[i].gameObject.SetActive (hasGoal);
			}
			if (hasGoal) {
				this.goalTexts[i].text = this.goalNumGems[i].ToString ();
			}
		}
	}
}
