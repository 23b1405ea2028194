using Soomla.Store;

/// <summary>
/// The goods the game sells through Soomla. Their item ids are the ids of the server's catalogue,
/// which the purchase check compares with; the Google test item is not in that catalogue.
/// </summary>
public class IAPStoreAssetsList : IStoreAssets {

	public static VirtualGood FIVE_LIVES_PACK = new VirtualGood ("Five Lives", "Five more lives", "five_lives_pack");
	public static VirtualGood FIVE_MOVES_BOMB_PACK = new VirtualGood ("Five Moves and a Bomb", "Five more moves and a bomb as the next tile", "five_moves_bomb_pack");
	public static VirtualGood TEST_ANDROID = new VirtualGood ("Test Purchase", "Google Play's test item", "android.test.purchased");

	public VirtualGood[] GetGoods () {
		return new VirtualGood[] { FIVE_LIVES_PACK, FIVE_MOVES_BOMB_PACK, TEST_ANDROID };
	}
}
