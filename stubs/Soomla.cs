// Stand-in for the Soomla Store plug-in (namespace Soomla.Store), the game's in-app billing. Billing is not rebuilt:
// StoreInventory.BuyItem answers unpaid. On a later frame (UnityEngine.EngineLoop.RunLater) it raises
// StoreEvents.OnMarketPurchaseCancelled(item) for a good that SoomlaStore.Initialize registered, or
// StoreEvents.OnUnexpectedStoreError(ItemNotFoundError) for an id it does not know.
// Only a test's own call SoomlaStore.SetPaidForTest(true) makes it answer paid (while StandInSettings.Online):
// then it raises StoreEvents.OnMarketPurchase(item, "", extra) with a new receipt, where extra holds
//   "originalJson"  the receipt JSON: {"orderId","packageName","productId","purchaseTime","purchaseState",
//                   "developerPayload","purchaseToken"}; productId is the item id
//   "signature"     the store's signature of that JSON
//   "token"         the purchase token
//   "receiptBase64" the receipt JSON in base64 (what an iOS receipt check takes)
// The PlayFab stand-in's ValidateGooglePlayPurchase(originalJson, signature) and ValidateIOSReceipt(receiptBase64)
// accept only receipts this store issued in this run.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Soomla.Store
{
    public class VirtualItem
    {
        public string ItemId;

        public VirtualItem(string name, string description, string itemId) { ItemId = itemId; }
    }

    public class PurchasableVirtualItem : VirtualItem
    {
        public PurchasableVirtualItem(string name, string description, string itemId) : base(name, description, itemId) { }
    }

    public class VirtualGood : PurchasableVirtualItem
    {
        public VirtualGood(string name, string description, string itemId) : base(name, description, itemId) { }
    }

    public interface IStoreAssets
    {
        VirtualGood[] GetGoods();
    }

    public static class StoreEvents
    {
        public static Action<PurchasableVirtualItem, string, Dictionary<string, string>> OnMarketPurchase = delegate { };
        public static Action<PurchasableVirtualItem> OnMarketPurchaseCancelled = delegate { };
        public static Action<int> OnUnexpectedStoreError = delegate { };
    }

    public static class SoomlaStore
    {
        internal static readonly Dictionary<string, PurchasableVirtualItem> goods = new Dictionary<string, PurchasableVirtualItem>();
        internal static bool paid;

        public static void Initialize(IStoreAssets storeAssets)
        {
            goods.Clear();
            foreach (VirtualGood good in storeAssets.GetGoods() ?? new VirtualGood[0])
                goods[good.ItemId] = good;
        }

        // Test-only: makes BuyItem answer as a completed payment (true) or unpaid (false, the default).
        public static void SetPaidForTest(bool paid)
        {
            SoomlaStore.paid = paid;
        }
    }

    public static class StoreInventory
    {
        public const int ItemNotFoundError = 1;

        public static void BuyItem(string itemId)
        {
            PurchasableVirtualItem item;
            if (itemId == null || !SoomlaStore.goods.TryGetValue(itemId, out item))
            {
                UnityEngine.EngineLoop.RunLater(() => StoreEvents.OnUnexpectedStoreError?.Invoke(ItemNotFoundError));
                return;
            }
            if (!SoomlaStore.paid || !StandInSettings.Online)
            {
                UnityEngine.EngineLoop.RunLater(() => StoreEvents.OnMarketPurchaseCancelled?.Invoke(item));
                return;
            }
            Dictionary<string, string> extra = StoreReceipts.Issue(itemId);
            UnityEngine.EngineLoop.RunLater(() => StoreEvents.OnMarketPurchase?.Invoke(item, "", extra));
        }
    }

    // The receipts this store issued in this run, with their signatures.
    internal static class StoreReceipts
    {
        static readonly Dictionary<string, string> issued = new Dictionary<string, string>();

        internal static Dictionary<string, string> Issue(string itemId)
        {
            string purchaseToken = Guid.NewGuid().ToString("N");
            string json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "orderId", "standin." + Guid.NewGuid().ToString("N") },
                { "packageName", "standin.game" },
                { "productId", itemId },
                { "purchaseTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                { "purchaseState", 0 },
                { "developerPayload", "" },
                { "purchaseToken", purchaseToken }
            });
            string signature = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            issued[json] = signature;
            return new Dictionary<string, string>
            {
                { "originalJson", json },
                { "signature", signature },
                { "token", purchaseToken },
                { "receiptBase64", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) }
            };
        }

        // signature null: a receipt check that has no signature (iOS).
        internal static bool Issued(string json, string signature)
        {
            string expected;
            return json != null && issued.TryGetValue(json, out expected) && (signature == null || signature == expected);
        }
    }
}
