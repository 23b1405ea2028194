/// <summary>
/// A starting gem chosen in the editor: its kind and colour at cell (x,y).
/// </summary>
[System.Serializable]
public class StartingOverride {

	public GemScript.gemType gemType;
	public string gemColor = string.Empty;
	public int x;
	public int y;
}
