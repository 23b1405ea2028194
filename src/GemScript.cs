using UnityEngine;

/// <summary>
/// One piece on the board: its kind, its colour and the cells it is in, moves to and came from.
/// A coordinate of (-1,-1) means unset, which keeps off-board gems (the preview) out of the shuffle.
/// </summary>
public class GemScript : MonoBehaviour {

	public enum gemType
	{
		Simple,
		AreaBomb,
		ColorBomb,
		Rock,
		Bolted,
		BoltedRock,
		BoltedAreaBomb
	}

	public gemType type;
	public string gemColor = string.Empty;

	public GridCoordinate currentCoord = new GridCoordinate(-1, -1);
	public GridCoordinate nextCoord = new GridCoordinate(-1, -1);
	public GridCoordinate previousCoord = new GridCoordinate(-1, -1);

	public bool replaceMe;
	public int upgradeCount;
	public int gemLevel;
	public bool explodeMe;
	public bool destroyed;
	public bool hasMovedThisTurn;
	public bool hasBeenShuffled;
	public bool isMatchedThisStep;
	public bool isActivatedByOtherGem;

	public override string ToString () {
		return type + " " + gemColor + " current:" + currentCoord + " next:" + nextCoord + " previous:" + previousCoord + "\n";
	}
}
