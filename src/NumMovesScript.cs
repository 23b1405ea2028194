/*
 * Shows the remaining move count in the moves label, with negative counts shown as 0, and colours
 * both labels burnt orange while fewer than five moves remain.
 */
using UnityEngine;
using UnityEngine.UI;

public class NumMovesScript : MonoBehaviour {

	public int numMoves;

	public Text movesText;
	public Text lblMovesText;

	private Color32 burntOrange;
	private Color32 lightGray;

	public bool inGameState = true;
	// Use this for initialization

	void Start () {
		this.burntOrange = new Color32( 241, 90, 34, 255);
		this.lightGray = new Color32( 128, 128, 128, 255);

		movesText.color = lightGray;
		lblMovesText.color = lightGray;
	}
	
	public void setNumMoves(int currentMoves){
		this.numMoves = currentMoves;
		if (numMoves >= 0) {
			movesText.text = numMoves.ToString ();
		} else {
			movesText.text = "0";
		}
		// Any count from 4 down, including negatives that display as 0, takes the warning colour;
		// 5 or more goes back to gray.
		if (numMoves < 5) {
			this.movesText.color = this.burntOrange;
			this.lblMovesText.color = this.burntOrange;
		} else {
			this.movesText.color = this.lightGray;
			this.lblMovesText.color = this.lightGray;
		}
	}
	
}
