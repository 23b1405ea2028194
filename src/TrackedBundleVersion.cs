/// <summary>
/// The build's own version, as the bundle-version tracker reports it.
/// </summary>
public class TrackedBundleVersion {

	public TrackedBundleVersionInfo current = new TrackedBundleVersionInfo ("1.0");
}
