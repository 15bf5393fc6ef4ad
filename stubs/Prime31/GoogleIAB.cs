// Stand-in for Prime31's Google in-app billing plug-in (GoogleIAB, GoogleIABManager, GooglePurchase, GoogleSkuInfo): the
// store lists the products it was given prices for; every purchase is cancelled unpaid unless a test itself sets PurchasesSucceedForTest.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Prime31
{
	public class GooglePurchase
	{
		public string productId { get; set; }
		public string orderId { get; set; }
		public string originalJson { get; set; }
		public string signature { get; set; }

		public override string ToString() { return "<GooglePurchase> productId: " + productId + ", orderId: " + orderId; }
	}

	public class GoogleSkuInfo
	{
		public string productId { get; set; }
		public string price { get; set; }
	}

	public static class GoogleIABManager
	{
		public static event Action billingSupportedEvent;
		public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
		public static event Action<GooglePurchase> purchaseSucceededEvent;
		public static event Action<string, int> purchaseFailedEvent;
		public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
		public static event Action<string> consumePurchaseFailedEvent;

		internal static void BillingSupported() { billingSupportedEvent?.Invoke(); }
		internal static void InventoryQueried(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) { queryInventorySucceededEvent?.Invoke(purchases, skus); }
		internal static void PurchaseSucceeded(GooglePurchase purchase) { purchaseSucceededEvent?.Invoke(purchase); }
		internal static void PurchaseFailed(string message, int response) { purchaseFailedEvent?.Invoke(message, response); }
		internal static void ConsumeSucceeded(GooglePurchase purchase) { consumePurchaseSucceededEvent?.Invoke(purchase); }
		internal static void ConsumeFailed(string message) { consumePurchaseFailedEvent?.Invoke(message); }
	}

	public static class GoogleIAB
	{
		/// <summary>Off unless a test turns it on: then purchases succeed, with no payment, for that test.</summary>
		public static bool PurchasesSucceedForTest;

		const int UserCancelled = 1;
		static readonly List<GooglePurchase> owned = new List<GooglePurchase>();
		static int orders;

		public static void init(string publicKey)
		{
			GoogleIABManager.BillingSupported();
		}

		/// <summary>The store's listing, as its console holds it: the price of each product it sells (the start fills it for its wares).</summary>
		public static readonly Dictionary<string, string> Prices = new Dictionary<string, string>();

		/// <summary>The listed products asked for, with their prices; the purchases made and not yet consumed.</summary>
		public static void queryInventory(string[] skus)
		{
			GoogleIABManager.InventoryQueried(new List<GooglePurchase>(owned), skus.Where(Prices.ContainsKey).Select(s => new GoogleSkuInfo { productId = s, price = Prices[s] }).ToList());
		}

		public static void purchaseProduct(string sku)
		{
			if (!PurchasesSucceedForTest)
			{
				GoogleIABManager.PurchaseFailed("Purchase of " + sku + " cancelled: no payment was made", UserCancelled);
				return;
			}
			var purchase = new GooglePurchase { productId = sku, orderId = "TEST." + (++orders), signature = string.Empty };
			purchase.originalJson = JsonConvert.SerializeObject(new Dictionary<string, object>
			{
				{ "orderId", purchase.orderId },
				{ "productId", sku },
				{ "purchaseTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
				{ "purchaseState", 0 },
				{ "purchaseToken", Guid.NewGuid().ToString("N") }
			});
			owned.Add(purchase);
			GoogleIABManager.PurchaseSucceeded(purchase);
		}

		public static void consumeProduct(string sku)
		{
			GooglePurchase purchase = owned.Find(p => p.productId == sku);
			if (purchase == null)
			{
				GoogleIABManager.ConsumeFailed("Consume of " + sku + " failed: item not owned");
				return;
			}
			owned.Remove(purchase);
			GoogleIABManager.ConsumeSucceeded(purchase);
		}
	}
}
