// Stand-in for Unity IAP 1.x receipt validation (UnityEngine.Purchasing.Security): CrossPlatformValidator,
// Obfuscator, IPurchaseReceipt, AppleInAppPurchaseReceipt and IAPSecurityException.
// Nothing is decoded: Obfuscator.DeObfuscate gives no bytes, and the validator holds no keys. It accepts
// only the receipts that the stand-in store itself issued for a test purchase, and throws
// IAPSecurityException for every other receipt, as the real validator does for a receipt it cannot verify.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing.Security
{
	public class IAPSecurityException : Exception
	{
		public IAPSecurityException()
		{
		}

		public IAPSecurityException(string message) : base(message)
		{
		}
	}

	public interface IPurchaseReceipt
	{
		string transactionID { get; }
		string productID { get; }
		DateTime purchaseDate { get; }
	}

	public class AppleInAppPurchaseReceipt : IPurchaseReceipt
	{
		public string productID { get; internal set; }
		public string transactionID { get; internal set; }
		public DateTime purchaseDate { get; internal set; }
		public DateTime originalPurchaseDate { get; internal set; }
		public DateTime cancellationDate { get; internal set; }
	}

	public static class Obfuscator
	{
		// Decodes nothing: the Tangle data stays as it is.
		public static byte[] DeObfuscate(byte[] data, int[] order, int key) => new byte[0];
	}

	public class CrossPlatformValidator
	{
		// Receipts issued by the stand-in store for test purchases, by receipt text.
		static readonly Dictionary<string, AppleInAppPurchaseReceipt> _issued = new Dictionary<string, AppleInAppPurchaseReceipt>();

		static CrossPlatformValidator()
		{
			Engine.Resetting += () => _issued.Clear();
		}

		public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId)
		{
		}

		public IPurchaseReceipt[] Validate(string unityIAPReceipt)
		{
			if (string.IsNullOrEmpty(unityIAPReceipt) || !_issued.TryGetValue(unityIAPReceipt, out AppleInAppPurchaseReceipt receipt))
				throw new IAPSecurityException("Receipt could not be verified");
			return new IPurchaseReceipt[] { receipt };
		}

		// Called by the stand-in store for a test purchase; returns the receipt text.
		internal static string Issue(string productId, string transactionId)
		{
			DateTime now = DateTime.UtcNow;
			string text = "{\"Store\":\"StandIn\",\"TransactionID\":\"" + transactionId + "\",\"Payload\":\"test purchase of " + productId + "\"}";
			_issued[text] = new AppleInAppPurchaseReceipt
			{
				productID = productId,
				transactionID = transactionId,
				purchaseDate = now,
				originalPurchaseDate = now,
				cancellationDate = DateTime.MinValue
			};
			return text;
		}
	}
}
