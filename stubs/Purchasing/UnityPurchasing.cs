// Stand-in for Unity IAP 1.x (UnityEngine.Purchasing): UnityPurchasing, StandardPurchasingModule,
// ConfigurationBuilder, the store listener/controller interfaces and the result enums.
// The store initialises with the products asked for, but answers unpaid: every purchase fails
// (OnPurchaseFailed, PaymentDeclined). Only a test can make purchases succeed, by setting
// StandardPurchasingModule.TestPurchasesSucceed (false by default and after every Engine.Boot), and
// make a purchase answer with the product's last receipt again, as a replayed receipt, by TestReplayReceipt.
// Callbacks arrive on the next frame on the main thread, as Unity IAP delivers them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public interface IPurchasingModule
	{
	}

	public class StandardPurchasingModule : IPurchasingModule
	{
		static readonly StandardPurchasingModule _instance = new StandardPurchasingModule();

		// Test switch (not Unity API): when true, the store's purchases succeed and carry a receipt that
		// the CrossPlatformValidator stand-in accepts. Set only by tests; Engine.Boot clears it.
		public static bool TestPurchasesSucceed;

		// Test switch (not Unity API): when true, a purchase of a product bought before carries its last receipt again.
		public static bool TestReplayReceipt;

		static StandardPurchasingModule()
		{
			Engine.Resetting += () => TestPurchasesSucceed = TestReplayReceipt = false;
		}

		StandardPurchasingModule()
		{
		}

		public static StandardPurchasingModule Instance() => _instance;
	}

	public enum ProductType
	{
		Consumable
	}

	public enum PurchaseProcessingResult
	{
		Complete,
		Pending
	}

	public enum PurchaseFailureReason
	{
		PurchasingUnavailable,
		ExistingPurchasePending,
		ProductUnavailable,
		SignatureInvalid,
		UserCancelled,
		PaymentDeclined,
		DuplicateTransaction
	}

	public enum InitializationFailureReason
	{
		NoProductsAvailable
	}

	public class ConfigurationBuilder
	{
		internal readonly List<ProductDefinition> Products = new List<ProductDefinition>();

		ConfigurationBuilder()
		{
		}

		public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest)
			=> new ConfigurationBuilder();

		public ConfigurationBuilder AddProduct(string id, ProductType type)
		{
			Products.RemoveAll(p => p.id == id);
			Products.Add(new ProductDefinition(id, id, type));
			return this;
		}
	}

	public interface IStoreListener
	{
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product i, PurchaseFailureReason p);
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		void InitiatePurchase(Product product);
		void ConfirmPendingPurchase(Product product);
	}

	public interface IExtensionProvider
	{
	}

	public abstract class UnityPurchasing
	{
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			var store = new StandInStore(listener, builder.Products);
			SdkMainThread.Post(() =>
			{
				if (builder.Products.Count == 0)
					listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
				else
					listener.OnInitialized(store, store);
			});
		}
	}

	// The store behind IStoreController: no payment is ever taken.
	sealed class StandInStore : IStoreController, IExtensionProvider
	{
		static int _lastTransaction;

		readonly IStoreListener _listener;
		readonly ProductCollection _products;
		// Purchases made but not yet confirmed (ConfirmPendingPurchase); the store refuses to sell them again.
		readonly HashSet<Product> _unconfirmed = new HashSet<Product>();

		public StandInStore(IStoreListener listener, List<ProductDefinition> definitions)
		{
			_listener = listener;
			var list = new List<Product>();
			foreach (ProductDefinition d in definitions)
				list.Add(new Product(d));
			_products = new ProductCollection(list);
		}

		public ProductCollection products => _products;

		public void InitiatePurchase(Product product)
		{
			if (product == null)
				return;
			PurchaseFailureReason? failure = null;
			if (_unconfirmed.Contains(product))
				failure = PurchaseFailureReason.ExistingPurchasePending;
			else if (_products.WithID(product.definition.id) != product || !product.availableToPurchase)
				failure = PurchaseFailureReason.ProductUnavailable;
			else if (!StandardPurchasingModule.TestPurchasesSucceed)
				failure = PurchaseFailureReason.PaymentDeclined;

			if (failure != null)
			{
				Debug.Log("[IAP] purchase of " + product.definition.id + " failed: " + failure.Value);
				SdkMainThread.Post(() => _listener.OnPurchaseFailed(product, failure.Value));
				return;
			}

			_unconfirmed.Add(product);
			string transactionId = "STANDIN." + DateTime.UtcNow.Ticks + "." + (++_lastTransaction);
			if (!StandardPurchasingModule.TestReplayReceipt || !product.hasReceipt)
				product.SetReceipt(Security.CrossPlatformValidator.Issue(product.definition.id, transactionId));
			Debug.Log("[IAP] test purchase of " + product.definition.id + ": " + transactionId);
			SdkMainThread.Post(() =>
			{
				PurchaseProcessingResult result = _listener.ProcessPurchase(new PurchaseEventArgs(product));
				if (result == PurchaseProcessingResult.Complete)
					_unconfirmed.Remove(product);
			});
		}

		public void ConfirmPendingPurchase(Product product)
		{
			if (product != null)
				_unconfirmed.Remove(product);
		}
	}
}
