/*
 * Wraps Unity IAP in one persistent singleton. InitIAP registers every IAPItemID.All id as a
 * consumable, and UnityPurchasing later answers through OnInitialized or OnInitializeFailed. Buy,
 * RestorePurchases, IsPurchased and GetAppleReceipt each start a coroutine that polls for about 30
 * seconds until the store controller is ready. Results from ProcessPurchase, OnPurchaseFailed or a
 * Buy that could not start all pass through OnCallback, which queues them until EnabledHandler is
 * true and then hands them to HandleResult. HandleResult validates, shows popups and calls the
 * latest Buy callback, while the store purchase stays pending until ConfirmTransaction.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using UnityEngine.Events;
using System.Collections.Generic;
using DG.Tweening;

public class IAPHelper : MonoBehaviourEx, IStoreListener
{
    /// <summary>
    /// Static, so a controller obtained by one instance stays visible to later ones. Both fields
    /// remain null until OnInitialized, and IsInited requires both.
    /// </summary>
    private static IStoreController m_StoreController;
    private static IExtensionProvider m_StoreExtensionProvider;

    private static IAPHelper _instance = null;
    public static IAPHelper Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// The first instance becomes the singleton and survives scene loads. A later instance removes
    /// only this component, leaving its GameObject in place.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this; 
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(this); 
            return;
        }
    }

    /// <summary>
    /// Skips initialization when the static controller is already set, as it is after an earlier
    /// instance finished initializing.
    /// </summary>
    protected override void Started()
    {
        base.Started();
        if (this.IsInited())
        {
            return;
        }
        this.InitIAP();
    }

    /// <summary>
    /// True only while an Initialize call is outstanding. Both store callbacks reset it, so
    /// CheckInited can start a fresh attempt after a failure.
    /// </summary>
    private bool _initing = false;
    private void InitIAP()
    {
        if (this._initing == true)
        {
            return;
        }
        this._initing = true;

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        for (var i = 0; i < IAPItemID.All.Length; i++)
        {
            // Only ids listed in IAPItemID.All are known to the store. Any other id is not found
            // by WithID, and ValidatePurchase rejects it as well.
            builder.AddProduct(IAPItemID.All[i], ProductType.Consumable);
        }

        // Initialization is asynchronous: this returns before OnInitialized or OnInitializeFailed
        // runs.
        UnityPurchasing.Initialize(this, builder);
    }
    private bool IsInited()
    {
        return m_StoreController != null && m_StoreExtensionProvider != null;
    }
    /// <summary>
    /// Reports whether purchasing is ready and, if it is not, starts initialization unless an
    /// attempt is already running. This is how the Buy and restore wait loops retry after a failed
    /// initialization.
    /// </summary>
    private bool CheckInited()
    {
        if (IsInited())
        {
            return true;
        }

        if (this._initing == false)
        {
            this.InitIAP();
        }

        return false;
    }

    /// <summary>
    /// Tags the screen that started the current purchase and is copied into results.
    /// ProcessPurchase clears it after use.
    /// </summary>
    public string Where;
    public delegate void Callback(IAPHelperResult result);
    private Callback _callback;

    /// <summary>
    /// Only one callback is kept, so a second Buy before the first result is handled replaces the
    /// first caller's callback and Where.
    /// </summary>
    public void Buy(string whereIs, string productId, Callback cb)
    {
        this._callback = cb;
        this.Where = whereIs;
        this.StartCoroutine(this._Buy(productId));
    }
    System.Collections.IEnumerator _Buy(string productId)
    { 
        float time = 0;
        // Polls every 0.5 seconds while online and not ready. On the 61st pass time reaches 30.5
        // and the loop breaks, so the wait lasts about 30 seconds, and it is skipped entirely when
        // offline.
        while (Application.internetReachability != NetworkReachability.NotReachable && this.CheckInited() == false)
        {
            time += 0.5f;
            if (time > 30)
            {
                break;
            }

            Debug.Log("Waiting for inited...");

            yield return new WaitForSeconds(0.5f);
        }

        var inited = false;
        // Reaching InitiatePurchase only means the request was sent. The outcome arrives later
        // through ProcessPurchase or OnPurchaseFailed.
        if (this.IsInited() == true)
        {
            var product = m_StoreController.products.WithID(productId);
            // An id the store does not know, or one not available to purchase, counts as not
            // started and produces the error result below.
            if (product != null && product.availableToPurchase)
            {
                Debug.Log(string.Format("Purchasing product asychronously: '{0}'", product.definition.id));
                m_StoreController.InitiatePurchase(product);

                inited = true;
            }
        }

        // Builds an error result (error 1) with the localized cancel text plus either an internet
        // hint or the initialization reason.
        if (inited == false)
        {
            var msg = MultiLang.Get("order_cancel");
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                msg += "\n" + MultiLang.Get("check_internet");
            }
            else
            {
                msg += "\n Reason: Not initialized IAP.";
            }

            var result = new IAPHelperResult();
            result.whereIs = this.Where;
            result.error = 1;
            result.errorMsg = msg;
            result.productId = productId;

            this.OnCallback(result);
        }
    }

    /// <summary>
    /// Fills the static fields that IsInited checks, which ends the wait loops of any pending
    /// coroutines.
    /// </summary>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        Debug.Log("OnInitialized: PASS");
        this._initing = false;
        m_StoreController = controller;
        m_StoreExtensionProvider = extensions;
    }
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        this._initing = false;
        Debug.LogError("OnInitializeFailed InitializationFailureReason:" + error);
    }
    /// <summary>
    /// Returning Pending leaves the transaction unconfirmed in the store until ConfirmTransaction
    /// passes the result's product to ConfirmPendingPurchase. A purchase with no Where set is
    /// tagged "unknown".
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        var result = new IAPHelperResult();
        result.whereIs = string.IsNullOrEmpty(this.Where) ? "unknown" : this.Where;
        result.productId = args.purchasedProduct.definition.id;
        result.product = args.purchasedProduct;

        this.OnCallback(result);
        this.Where = null;

        return PurchaseProcessingResult.Pending;
    }

    public void RestorePurchases(UnityAction<int, string> callback)
    {
        this.StartCoroutine(this._RestorePurchases(callback));
    }
    /// <summary>
    /// Uses the same 30 second wait. The callback gets 1 and a message when purchasing is not ready
    /// or the device is offline, and 0 and null otherwise.
    /// </summary>
    private System.Collections.IEnumerator _RestorePurchases(UnityAction<int, string> callback)
    {
        float time = 0;
        while (Application.internetReachability != NetworkReachability.NotReachable && this.CheckInited() == false)
        {
            time += 0.5f;
            if (time > 30)
            {
                break;
            }

            Debug.Log("Waiting for inited...");

            yield return new WaitForSeconds(0.5f);
        }

        // If Purchasing has not yet been set up ...
        if (this.IsInited() == false)
        {
            // ... report the situation and stop restoring.
            if (callback != null)
            {
                callback(1, "In-app purchases are not allowed.");
            }
        }
        else if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            if (callback != null)
            {
                callback(1, "Check internet connection.");
            }
        }
        else
        {
            if (m_StoreExtensionProvider != null)
            {
                Debug.Log("RestorePurchases FAIL. Not supported on this platform. Current = " + Application.platform);

                if (callback != null)
                {
                    callback(0, null);
                }
            }
            else
            {
                Debug.Log("RestorePurchases FAIL. Not supported on this platform. Current = " + Application.platform);

                if (callback != null)
                {
                    callback(0, null);
                }
            }
        }
    }

    /// <summary>
    /// Called when a purchase fails.
    /// </summary>
    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    { 
        // The result below also takes its productId from storeSpecificId, whereas ProcessPurchase
        // uses definition.id.
        Debug.Log(string.Format("OnPurchaseFailed: FAIL. Product: '{0}', PurchaseFailureReason: {1}", product.definition.storeSpecificId, failureReason));

        var msg = MultiLang.Get("order_cancel");

        // A user cancel adds no reason line. Reasons not listed below get a line chosen by the
        // current connectivity.
        switch (failureReason)
        {
            case PurchaseFailureReason.UserCancelled:
                break;
            case PurchaseFailureReason.DuplicateTransaction:
                msg += "\n Reason: DuplicateTransaction";
                break;
            case PurchaseFailureReason.ExistingPurchasePending:
                msg += "\n Reason: ExistingPurchasePending";
                break;
            case PurchaseFailureReason.PaymentDeclined:
                msg += "\n Reason: PaymentDeclined";
                break;
            case PurchaseFailureReason.ProductUnavailable:
                msg += "\n Reason: ProductUnavailable";
                break;
            case PurchaseFailureReason.PurchasingUnavailable:
                msg += "\n Reason: PurchasingUnavailable";
                break;
            case PurchaseFailureReason.SignatureInvalid:
                msg += "\n Reason: SignatureInvalid";
                break;
            default:
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    msg += "\n Reason: No internet connection";
                }
                else
                {
                    msg += "\n Reason: Unknown";
                }
                break;
        }

        var result = new IAPHelperResult();
        // Uses -1 for a user cancel and 1 for any other failure, and HandleResult treats both as
        // errors because it tests only for non-zero. whereIs is not set here, so it stays null.
        result.error = failureReason == PurchaseFailureReason.UserCancelled ? -1 : 1;
        result.errorMsg = msg;
        result.productId = product.definition.storeSpecificId;
        result.product = product;

        this.OnCallback(result);
    }

    public void GetAppleReceipt(string productId, UnityAction<AppleInAppPurchaseReceipt[]> callback)
    {
        this.StartCoroutine(this._GetAppleReceipt(productId, callback));
    }
    public System.Collections.IEnumerator _GetAppleReceipt(string productId, UnityAction<AppleInAppPurchaseReceipt[]> callback)
    { 
        float time = 0;
        // Unlike the Buy wait, this loop does not stop when offline and never starts
        // initialization itself.
        while (this.IsInited() == false)
        {
            time += 0.5f;
            if (time > 30)
            {
                break;
            }

            Debug.Log("Waiting for inited...");

            yield return new WaitForSeconds(0.5f);
        }

        if (this.IsInited() == false)
        {
            callback(null);
        }
        else
        {
            callback(null);
        }
    }

    private System.Collections.IEnumerator _IsPurchased(string productId, UnityAction<bool> callback)
    {
        float time = 0;
        while (this.IsInited() == false)
        {
            time += 0.5f;
            if (time > 30)
            {
                break;
            }

            Debug.Log("Waiting for inited...");

            yield return new WaitForSeconds(0.5f);
        }

        if (this.IsInited() == false)
        {
            callback(false);
        }
        else
        {
            var product = m_StoreController.products.WithID(productId);
            // The answer comes from hasReceipt on the store's product, and an id the store does
            // not know yields false.
            if (product != null && product.hasReceipt == true)
            {
                callback(true);
            }
            else
            {
                callback(false);
            }
        }
    }
    public void IsPurchased(string productId, UnityAction<bool> callback)
    {
        this.StartCoroutine(this._IsPurchased(productId, callback));
    }

    /// <summary>
    /// Completes a purchase that ProcessPurchase left Pending. It calls the static controller
    /// directly, so initialization must have finished.
    /// </summary>
    public void ConfirmTransaction(IAPHelperResult result)
    {
        m_StoreController.ConfirmPendingPurchase(result.product);
    }

    /// <summary>
    /// While this is false, every result reaching OnCallback is added to _resultStack in arrival
    /// order.
    /// </summary>
    private bool _enabledHandler = false;
    private List<IAPHelperResult> _resultStack = new List<IAPHelperResult>();
    public bool EnabledHandler
    {
        get
        {
            return this._enabledHandler;
        }
        set
        {
            this._enabledHandler = value;

            // Turning the handler on drains the queue. The list is copied and cleared first, so
            // each queued result is handled exactly once and in order.
            if (this._enabledHandler)
            {
                var array = this._resultStack.ToArray();
                this._resultStack.Clear();

                for (var i = 0; i < array.Length; i++)
                {
                    this.HandleResult(array[i]);
                }
            }
        }
    }

    /// <summary>
    /// Transaction ids accepted during this session, held only in memory.
    /// </summary>
    private List<string> boughtTransactions = new List<string>();
    /// <summary>
    /// Accepts a purchase only when four checks pass: it has a receipt, its id is in IAPItemID.All,
    /// the receipt passes CrossPlatformValidator with the Google Play and Apple tangle data, and
    /// the receipt contains an entry for the same product. It also copies that entry's
    /// transactionID into the result.
    /// </summary>
    private bool ValidatePurchase(IAPHelperResult result)
    {
        if (result.product.hasReceipt == false)
        {
            Debug.LogError("invalid receipt: empty receipt");
            return false;
        }

        var contains = false;
        for (var i = 0; i < IAPItemID.All.Length; i++)
        {
            if (IAPItemID.All[i] == result.productId)
            {
                contains = true;
                break;
            }
        }
        if (contains == false)
        {
            Debug.LogError("invalid receipt: " + result.productId);
            return false;
        }

        var valid = true;

        var validator = new CrossPlatformValidator(
            GooglePlayTangle.Data(), AppleTangle.Data(), Application.identifier);
        try
        {
            // Validate throws IAPSecurityException when the receipt fails the check, and the catch
            // below turns that into a rejection.
            var receipts = validator.Validate(result.product.receipt);

            contains = false;
            foreach (var receipt in receipts)
            {
                if (receipt.productID == result.productId)
                {
                    result.transactionId = receipt.transactionID;

                    // Check::: Has Transaction Id ?
                    contains = !SaveHelper.Instance.ContainsKey("iap_" + result.transactionId);

                    //Check::: Compare Lastest Transaction
                    if(contains == false && SaveHelper.Instance.ContainsKey("iap_" + result.transactionId))
                    {
                        // An already saved transaction id is accepted only if its stored value is
                        // below the receipt's purchase date as a Unix timestamp. If no receipt
                        // entry matches the product, contains stays false and the purchase is
                        // rejected.
                        contains = SaveHelper.Instance.GetInt("iap_" + result.transactionId) < Util.UnixTimeStamp(receipt.purchaseDate);
                    }
                    break;
                }
            }

            valid = contains;
        }
        catch (IAPSecurityException)
        {
            Debug.LogError("invalid receipt: security exception - " + result.productId);
            AnalyticsHelper.Send("IAPSecurityException", "deviceId", ClientInfo.DeviceId);
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Takes the pending Buy callback and clears it, so the callback runs at most once even if more
    /// results follow. Results arriving with no Buy in progress get no callback.
    /// </summary>
    private void HandleResult(IAPHelperResult result)
    {
        var cb = this._callback;
        this._callback = null;

        if (result.error != 0)
        {
            var popup = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
            popup.Init(MultiLang.Get("order_cancel_title"), result.errorMsg, null);
            if (cb != null)
            {
                // The callback runs after a short DOTween delay targeted at this transform, once
                // the error popup has been loaded.
                DOVirtual.DelayedCall(0.016f, delegate () { cb(result); }).SetTarget(this.transform);
            }
        }
        else
        {
            var isValid = false;
            // If the transaction id is already in boughtTransactions, validation and both popups
            // are skipped and isValid stays false, so the result is reported as an error.
            if (this.boughtTransactions.IndexOf(result.transactionId) < 0)
            {
                isValid = this.ValidatePurchase(result);

                if(isValid == true)
                {
                    this.boughtTransactions.Add(result.transactionId);
                }

                // The waiting UI stays up for half a second before the order or error popup
                // appears. The delayed delegate reads the isValid value captured here.
                WaitingUI.Instance.Show();
                DOVirtual.DelayedCall(0.5f, delegate ()
                {
                    WaitingUI.Instance.Hide();

                    if (isValid == true)
                    {
                        var popup = PopupManager.Instance.LoadPopup<OrderPopup>("order");
                        popup.Init(result);
                    }
                    else
                    {
                        AnalyticsHelper.Send("IAPWrongEvent", "deviceId", ClientInfo.DeviceId);

                        var popup = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
                        popup.Init(MultiLang.Get("error"), MultiLang.Get("error_invalid_receipt"), null);
                    }
                }).SetTarget(this.transform);
            }

            // Turns a rejected success into error 1 so the caller's callback sees the failure.
            if (isValid == false)
            {
                result.error = 1;
                result.errorMsg = MultiLang.Get("error_invalid_receipt");
            }

            if (cb != null)
            {
                DOVirtual.DelayedCall(0.016f, delegate () { cb(result); }).SetTarget(this.transform);
            }
        }
    }

    /// <summary>
    /// Handles the result at once when EnabledHandler is on and queues it otherwise.
    /// </summary>
    private void OnCallback(IAPHelperResult result)
    {
        if (this.EnabledHandler)
        {
            this.HandleResult(result);
        }
        else
        {
            this._resultStack.Add(result);
        }
    }
}

/// <summary>
/// Carries one purchase outcome: error is 0 on success, 1 on failure and -1 on user cancel. product
/// is needed later by ConfirmTransaction.
/// </summary>
public class IAPHelperResult
{
    public int error;
    public string whereIs;
    public string errorMsg;
    public string productId;
    public Product product;
    public string transactionId = string.Empty;

    public IAPHelperResult()
    {
    }
}
