/*
 * Shows the level score as text, a progress bar and up to three stars, measured against fullScore.
 * Update compares the displayed number with score each frame and redraws only when they differ
 * while inGameState is true.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScoreScript : MonoBehaviour {


	/**
	 * WE NEED 48 for a easy target
	 */

	public Text scoreText;
	public Image progressBarImage;
	public Image star1;
	public Image star2;
	public Image star3;
	public Sprite filledStar;
	public Sprite unfilledStar;
	public int score;
	public float fullScore = 48f;

	private float scoreFill;
	public bool inGameState = true;

	void Start () {
		this.InitializeScoreStatus ();
	}
	
	void Update () {
		updateScore ();
	}

	public void  InitializeScoreStatus () {
		this.scoreText.text = this.score.ToString ();

		// score is an int but fullScore is a float, so the ratio keeps its fraction: a score of 12
		// gives 0.25.
		this.scoreFill = this.score / this.fullScore;
		this.progressBarImage.fillAmount = scoreFill;
		this.star1.GetComponent<Image> ().sprite = this.unfilledStar;
		this.star2.GetComponent<Image> ().sprite = this.unfilledStar;
		this.star3.GetComponent<Image> ().sprite = this.unfilledStar;
	}

	void updateScore () {
		int parsedScore;
		// Nothing changes if the label doesn't parse as an integer, already matches the score, or
		// play has ended.
		if ( int.TryParse( scoreText.text, out parsedScore ) && this.score!= parsedScore && inGameState )
		{
			this.scoreText.text = this.score.ToString ();
			this.scoreFill = this.score / this.fullScore;
			this.progressBarImage.fillAmount = scoreFill;

			// With fullScore 48, one star needs 12, two need 24, three need 36; stars are only
			// ever filled here and reset in InitializeScoreStatus.
			if (this.scoreFill >= 0.233 && this.scoreFill < 0.5) {
				this.star1.GetComponent<Image> ().sprite = this.filledStar;
			} else if (this.scoreFill >= 0.5 && this.scoreFill < 0.75) {
				this.star1.GetComponent<Image> ().sprite = this.filledStar;
				this.star2.GetComponent<Image> ().sprite = this.filledStar;
			} else if (this.scoreFill >= 0.75) {
				this.star1.GetComponent<Image> ().sprite = this.filledStar;
				this.star2.GetComponent<Image> ().sprite = this.filledStar;
				this.star3.GetComponent<Image> ().sprite = this.filledStar;
			}
		}
	}
}
