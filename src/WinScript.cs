using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The win summary: score, moves-left bonus and their total (the same total Main saves), with
/// stars lit at 23.3%, 50% and 75% of fullScore.
/// </summary>
public class WinScript : MonoBehaviour {

	public int score;
	public int movesLeft;
	public float fullScore;
	public int movesLeftBonusMultiplier;

	public Text scoreText;
	public Text bonusText;
	public Text totalText;
	public Image star1;
	public Image star2;
	public Image star3;
	public Sprite filledStar;
	public Sprite unfilledStar;

	public void InitializeWinScreen () {
		int bonus = this.movesLeft * this.movesLeftBonusMultiplier;
		int total = this.score + bonus;
		float scoreFill = (float)total / this.fullScore;

		this.scoreText.text = this.score.ToString ();
		this.bonusText.text = bonus.ToString ();
		this.totalText.text = total.ToString ();

		this.star1.sprite = scoreFill >= 0.233 ? this.filledStar : this.unfilledStar;
		this.star2.sprite = scoreFill >= 0.5 ? this.filledStar : this.unfilledStar;
		this.star3.sprite = scoreFill >= 0.75 ? this.filledStar : this.unfilledStar;
	}
}
