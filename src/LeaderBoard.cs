using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of a friends leaderboard; the score is kept as text.
/// </summary>
public class LeaderBoard : ScriptableObject {

	public string playerName;
	public string playerScore;
	public string playerFBID;
	public Image playerImage;
}
