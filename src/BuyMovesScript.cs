using UnityEngine;

/// <summary>
/// Keeps the lose-screen arguments while the buy-moves offer is open, for when it is declined.
/// </summary>
public class BuyMovesScript : MonoBehaviour {

	public bool isGridFull;
	public int numGemsLeft;
	public int numBoltedGemsLeft;
	public int numRockGemsLeft;
	public bool forced;
}
