// MyPlayerPrefs imports this namespace but uses nothing from it.
namespace StringExtensions {

	public static class StringExtensionMethods {
	}
}
