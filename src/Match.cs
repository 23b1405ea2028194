/*
 * A ScriptableObject that records one match: its gem objects, its direction and kind, whether it
 * contains a bolted gem, and a squish destination. ToString builds a multi-line debug dump that
 * calls each gem's own ToString.
 */
using System.Collections;
using UnityEngine;
using DG.Tweening;

public class Match : ScriptableObject {
	//a list of gems that make a 3+ match, either vertically, horizontally or both

	//members
	public matchDirection direction;
	public matchType type;
	public ArrayList listOfGems = new ArrayList();
	/// <summary>
	/// Starts at (-1, -1), which lies outside the grid.
	/// </summary>
	public GridCoordinate squishDestination = new GridCoordinate(-1, -1);
	public bool containsBoltedGem;
	


	public enum matchDirection
	{
		Vertical,
		Horizontal,
		Both
	}
	
	public enum matchType
	{
		Simple,
		TorLMatch,
		Long,
		ExtraLong,
		None
	}


	public override string ToString() {

		string result = "matchDirection: " + direction + "\n";
		
		result += "matchType: " + type + "\n";
		
		result += "gem count: " + listOfGems.Count + " gems: \n";	
		foreach (GameObject gem in listOfGems) {
			result += gem.GetComponent<GemScript>().ToString();
		}
		result += "squishDestination " + squishDestination.ToString() + "\n";
		
		return result;
	}
}
