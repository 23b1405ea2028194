using UnityEngine;

/// <summary>
/// A grid cell's background: gems spawn only on Normal cells, Blockers stop them, Gaps are skipped
/// and NoSpawn cells take moving gems but never spawn one. targetAlpha is the colour it fades in to.
/// </summary>
public class BackgroundTileScript : MonoBehaviour {

	public enum TileType
	{
		Normal,
		Blocker,
		Gap,
		NoSpawn
	}

	public TileType type;
	public Color32 targetAlpha = new Color32(255, 255, 255, 255);
}
