using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A friends leaderboard (start or win screen): one row of rank, name, score and picture per
/// entry of BackEndManager.LeaderBoardOfFriends, in rank order. UIManager waits for
/// leaderBoardReadyToView before it shows the start screen.
/// </summary>
public class LeaderboardPanelScript : MonoBehaviour {

	public static bool leaderBoardReadyToView;

	public Text[] rankTexts;
	public Text[] nameTexts;
	public Text[] scoreTexts;
	public Image[] playerImages;
	public Text emptyText;

	public void UpdateAndShowLeaderboard () {
		Dictionary<string, LeaderBoard> leaderBoard = BackEndManager.LeaderBoardOfFriends;
		List<int> ranks = new List<int> ();
		int rank;
		if (leaderBoard != null) {
			foreach (string key in leaderBoard.Keys) {
				if (int.TryParse (key, out rank)) {
					ranks.Add (rank);
				}
			}
		}
		ranks.Sort ();

		int numRows = this.rankTexts != null ? this.rankTexts.Length : 0;
		for (int i = 0; i < numRows; i++) {
			LeaderBoard row = i < ranks.Count ? leaderBoard[ranks[i].ToString ()] : null;
			this.rankTexts[i].gameObject.SetActive (row != null);
			this.rankTexts[i].text = row != null ? ranks[i].ToString () : string.Empty;
			if (this.nameTexts != null && i < this.nameTexts.Length) {
				this.nameTexts[i].gameObject.SetActive (row != null);
				this.nameTexts[i].text = row != null ? row.playerName : string.Empty;
			}
			if (this.scoreTexts != null && i < this.scoreTexts.Length) {
				this.scoreTexts[i].gameObject.SetActive (row != null);
				this.scoreTexts[i].text = row != null ? row.playerScore : string.Empty;
			}
			if (this.playerImages != null && i < this.playerImages.Length) {
				this.playerImages[i].gameObject.SetActive (row != null);
				this.playerImages[i].sprite = row != null && row.playerImage != null ? row.playerImage.sprite : null;
			}
		}

		// Without rows (offline, or not on Facebook) the panel says how to get them.
		if (this.emptyText != null) {
			this.emptyText.gameObject.SetActive (ranks.Count == 0);
			this.emptyText.text = ranks.Count == 0 ? "Connect to Facebook to compare scores with friends" : string.Empty;
		}
		leaderBoardReadyToView = true;
	}
}
