/*
 * Checks a new player's first screens: the play menu over a map with only level 1 unlocked, and
 * Play going straight to the tutorial's 6x6 board.
 */
using Xunit;

public class StartTests
{
	[Fact]
	public void BootShowsThePlayMenuOnTheLockedMap () {
		string screen = TestGame.Start().Screen();
		Assert.Contains("scene 0", screen);
		Assert.Contains("[playMenuScreen]", screen);
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked, next available 1", screen);
	}

	[Fact]
	public void PlayStartsTheIntroTutorialWithItsBoard () {
		string screen = TestGame.Start().Run("press UIManager.ShowSagaMapFromPlayScreen");
		Assert.Contains("scene 1", screen);
		Assert.Contains("board 6x6, state noInput", screen);
	}
}
