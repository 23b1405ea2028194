/// <summary>
/// A grid cell, equal to another by x and y; prints as "[x,y]".
/// </summary>
[System.Serializable]
public class GridCoordinate {

	public int x;
	public int y;

	public GridCoordinate () {
	}

	public GridCoordinate (int x, int y) {
		this.x = x;
		this.y = y;
	}

	public override bool Equals (object obj) {
		GridCoordinate other = obj as GridCoordinate;
		return other != null && other.x == this.x && other.y == this.y;
	}

	public override int GetHashCode () {
		return (this.x * 397) ^ this.y;
	}

	public override string ToString () {
		return "[" + this.x + "," + this.y + "]";
	}
}
