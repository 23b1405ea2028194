using System;

/// <summary>
/// A version number compared with a stored version text by number, so "1.10" is newer than "1.9";
/// texts that are not version numbers compare as plain text. ToString gives the compared text.
/// </summary>
public class TrackedBundleVersionInfo {

	public readonly string version;

	public TrackedBundleVersionInfo (string version) {
		this.version = version;
	}

	public override string ToString () {
		return this.version;
	}

	public static bool operator > (TrackedBundleVersionInfo info, string otherVersion) {
		return Compare (info, otherVersion) > 0;
	}

	public static bool operator < (TrackedBundleVersionInfo info, string otherVersion) {
		return Compare (info, otherVersion) < 0;
	}

	static int Compare (TrackedBundleVersionInfo info, string otherVersion) {
		string thisVersion = (object)info == null ? string.Empty : info.version;
		Version parsedThis;
		Version parsedOther;
		if (Version.TryParse (thisVersion, out parsedThis) && Version.TryParse (otherVersion, out parsedOther)) {
			return parsedThis.CompareTo (parsedOther);
		}
		return string.CompareOrdinal (thisVersion, otherVersion);
	}
}
