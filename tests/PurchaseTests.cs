/*
 * Checks the buy-moves and buy-lives flows against the store, which SoomlaStore.SetPaidForTest
 * switches between unpaid and paid. Two helpers bring a session to the screen each purchase starts
 * from. Each test then checks the dialog shown, the counters on screen and where Ok leads.
 */
using Soomla.Store;
using Xunit;

public class PurchaseTests
{
	// Level 1 started, its moves run out: the buy-moves screen.
	static Example.Session OutOfMoves (bool online = true) {
		Example.Session game = TestGame.Playing(online);
		Assert.Contains("[buyMovesScreen]", game.Run("cmd ForceRunOutOfMoves"));
		return game;
	}

	// No lives, Play on level 1's start screen: the buy-lives dialog.
	static Example.Session NoLives () {
		Example.Session game = TestGame.OnMap();
		game.Run("cmd SetLivesToZero");
		Assert.Contains("[BuyLivesDialog]", game.Play(1));
		return game;
	}

	[Fact]
	public void BuyingMovesUnpaidFailsAndOkReturnsToTheBuyMovesScreen () {
		Example.Session game = OutOfMoves();
		string screen = game.Run("press BackEndManager.BuyMoves");
		Assert.Contains("[FailedPurchaseDialog]", screen);
		// The loading dialog shown during the purchase is gone once the purchase fails.
		Assert.DoesNotContain("[LoadingDialogDuringPurchase]", game.Screen());
		Assert.Contains("movesText=\"0\"", screen);
		screen = game.Run("press UIManager.HideFailedPruchasedScreen");
		Assert.DoesNotContain("[FailedPurchaseDialog]", screen);
		Assert.Contains("[buyMovesScreen]", screen);
		// the reward is no button a player can press
		Assert.StartsWith("error: no buttons on Main", game.Run("press Main.AddFiveMovesAndABomb"));
		Assert.Contains("movesText=\"0\"", game.Screen());
	}

	[Fact]
	public void BuyingMovesNotSignedInFailsAtOnce () {
		Example.Session game = OutOfMoves(online: false);
		// Even when paid, a player who never signed in still gets a failed purchase.
		SoomlaStore.SetPaidForTest(true);
		Assert.Contains("[FailedPurchaseDialog]", game.Run("press BackEndManager.BuyMoves"));
		Assert.Contains("[buyMovesScreen]", game.Run("press UIManager.HideFailedPruchasedScreen"));
	}

	[Fact]
	public void BuyingLivesUnpaidFails () {
		Example.Session game = NoLives();
		string screen = game.Run("press BackEndManager.BuyLives");
		Assert.Contains("[FailedPurchaseDialog]", screen);
		Assert.DoesNotContain("[BuyLivesDialog]", screen);
		Assert.Contains("livesText=\"0\"", screen);
		// Unlike the moves case, Ok here does not lead to the buy-moves screen.
		Assert.DoesNotContain("[buyMovesScreen]", game.Run("press UIManager.HideFailedPruchasedScreen"));
	}

	[Fact]
	public void PaidMovesAddFiveMovesAndABombAndPlayResumes () {
		Example.Session game = OutOfMoves();
		SoomlaStore.SetPaidForTest(true);
		string screen = game.Run("press BackEndManager.BuyMoves");
		Assert.Contains("[MovesPurchaseSuccessDialog]", screen);
		Assert.Contains("movesText=\"5\"", screen);
		Assert.Contains("next: a\n", screen);
		screen = game.Run("press UIManager.HideMovesPurchaseSuccessDialog");
		Assert.DoesNotContain("[MovesPurchaseSuccessDialog]", screen);
		// The five bought moves can be used: one swipe leaves 4.
		Assert.Contains("movesText=\"4\"", game.Run("swipe up"));
	}

	[Fact]
	public void PaidLivesAddFiveLives () {
		Example.Session game = NoLives();
		SoomlaStore.SetPaidForTest(true);
		string screen = game.Run("press BackEndManager.BuyLives");
		Assert.Contains("[BuyLivesSuccessDialog]", screen);
		Assert.Contains("livesText=\"5\"", screen);
		// The bought lives are written to the prefs, not only shown on screen.
		Assert.Equal(5, MyPlayerPrefs.GetInt("Lives"));
	}
}
