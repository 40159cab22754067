// Stand-in for Unity IAP 1.x products (UnityEngine.Purchasing): Product, ProductDefinition,
// ProductCollection and PurchaseEventArgs.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public class ProductDefinition
	{
		/// <summary>
		/// The type argument is dropped here, unlike Unity IAP's ProductDefinition, which keeps it.
		/// </summary>
		public ProductDefinition(string id, string storeSpecificId, ProductType type)
		{
			this.id = id;
			this.storeSpecificId = storeSpecificId;
		}

		public string id { get; }
		public string storeSpecificId { get; }
	}

	public class Product
	{
		internal Product(ProductDefinition definition)
		{
			this.definition = definition;
		}

		public ProductDefinition definition { get; }
		/// <summary>
		/// Always true here; in Unity IAP it comes from the store.
		/// </summary>
		public bool availableToPurchase => true;
		public string receipt { get; private set; }
		public bool hasReceipt => !string.IsNullOrEmpty(receipt);

		internal void SetReceipt(string receiptText)
		{
			receipt = receiptText;
		}
	}

	public class ProductCollection
	{
		readonly List<Product> _products;

		internal ProductCollection(List<Product> products)
		{
			_products = products;
		}

		public Product WithID(string id) => _products.Find(p => p.definition.id == id);
	}

	public class PurchaseEventArgs
	{
		internal PurchaseEventArgs(Product purchasedProduct)
		{
			this.purchasedProduct = purchasedProduct;
		}

		public Product purchasedProduct { get; }
	}
}
