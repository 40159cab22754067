/*
 * Holds the shop catalogue in one eagerly created singleton, whose private constructor fills every
 * table once: a map from sale product ids to the bundle ids they discount, two maps of in-game
 * prices, and a map of IAPItem bundles. Callers read these through GetPrice, GetOrgPrice and
 * GetItem. Each stored number is wrapped in CryptInt or CryptLong and unwrapped with Get on every
 * read. A sale bundle is built by copying its base bundle, which must already be registered, and
 * then overriding the real price and sale percent.
 */
using UnityEngine;

using System.Collections.Generic;

using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using UnityEngine.Events;

using DG.Tweening;

public class IAPConfig
{
	/// <summary>
	/// PlayOnFactor unwraps this value and casts the long to int on each access, so with the value
	/// set here it returns 100.
	/// </summary>
	private static CryptLong _playOnFactor = new CryptLong(100);
	public static int PlayOnFactor
	{
		get
		{
			return (int)IAPConfig._playOnFactor.Get();
		}
	}

	/// <summary>
	/// The static initializer builds the instance, so the constructor's tables are filled before
	/// Instance is first read.
	/// </summary>
	private static IAPConfig _instance = new IAPConfig();
	public static IAPConfig Instance
	{
		get
		{
			return IAPConfig._instance;
		}
	}

	/// <summary>
	/// Maps each .off50 or .off70 product id to the base id it discounts. It is filled only in the
	/// constructor.
	/// </summary>
	public Dictionary<string, string> Origianls = new Dictionary<string, string> ();
	/// <summary>
	/// Holds the current in-game price by item id. _orgPriceMap holds the pre-discount price, and
	/// only for the discounted ids.
	/// </summary>
	private Dictionary<string, CryptInt> _priceMap = new Dictionary<string, CryptInt> ();
	private Dictionary<string, CryptInt> _orgPriceMap = new Dictionary<string, CryptInt> ();

	public CryptLong _buyItemQuantity = new CryptLong(3);
	public int BuyItemQuantity
	{
		get
		{
			return (int)this._buyItemQuantity.Get();
		}
	}

	/// <summary>
	/// Throws KeyNotFoundException for any id never passed to AddPrice, including ids registered
	/// only through AddItem.
	/// </summary>
	public int GetPrice(string itemid)
	{
		return this._priceMap[itemid].Get();
	}
	/// <summary>
	/// Falls back to the current price when no original price exists.
	/// GetOrgPrice("gameitem_hammer9_off30") returns 2400, while GetOrgPrice("gameitem_hammer")
	/// returns GetPrice's 800.
	/// </summary>
	public int GetOrgPrice(string itemid)
	{
		if(this._orgPriceMap.ContainsKey(itemid))
		{
			return this._orgPriceMap[itemid].Get();
		}
		return this.GetPrice(itemid);
	}
	/// <summary>
	/// Uses Dictionary.Add, so registering the same id twice throws ArgumentException, whereas
	/// AddItem overwrites.
	/// </summary>
	private void AddPrice(string itemid, int price)
	{
		this._priceMap.Add(itemid, new CryptInt(price));
	}
	private void AddOrgPrice(string itemid, int price)
	{
		this._orgPriceMap.Add(itemid, new CryptInt(price));
	}

	private IAPConfig()
	{
		this.Origianls.Add("com.qualenor.logalaxy.c2.off50", "com.qualenor.logalaxy.c2");
		this.Origianls.Add("com.qualenor.logalaxy.c2.off70", "com.qualenor.logalaxy.c2");
		this.Origianls.Add("com.qualenor.logalaxy.c3.off50", "com.qualenor.logalaxy.c3");
		this.Origianls.Add("com.qualenor.logalaxy.c3.off70", "com.qualenor.logalaxy.c3");
		this.Origianls.Add("com.qualenor.logalaxy.c4.off50", "com.qualenor.logalaxy.c4");
		this.Origianls.Add("com.qualenor.logalaxy.c4.off70", "com.qualenor.logalaxy.c4");

		this.Origianls.Add("com.qualenor.logalaxy.vip1.off70", "com.qualenor.logalaxy.vip1");

		// Each discounted id gets both an original and a current price: 6300 is 30 percent of
		// 21000, and 1680 is 70 percent of 2400.
		this.AddOrgPrice("infinitylife7_off70", 21000);
		this.AddPrice("infinitylife7_off70", 6300);

		this.AddOrgPrice("gameitem_hammer9_off30", 2400);
		this.AddPrice("gameitem_hammer9_off30", 1680);
		this.AddOrgPrice("gameitem_rocket_h9_off30", 3600);
		this.AddPrice("gameitem_rocket_h9_off30", 2520);
		this.AddOrgPrice("gameitem_rocket_v9_off30", 3600);
		this.AddPrice("gameitem_rocket_v9_off30", 2520);
		this.AddOrgPrice("startitem_rocket9_off30", 1800);
		this.AddPrice("startitem_rocket9_off30", 1260);
		this.AddOrgPrice("startitem_bomb9_off30", 2100);
		this.AddPrice("startitem_bomb9_off30", 1470);
		this.AddOrgPrice("startitem_raygun9_off30", 1800);
		this.AddPrice("startitem_raygun9_off30", 1260);

		// Leading zeros are decimal in C#, so 0800 is 800 and 0600 is 600. These ids have no
		// original price, so GetOrgPrice returns the same values.
		this.AddPrice("gameitem_hammer", 0800);
		this.AddPrice("gameitem_rocket_h", 1200);
		this.AddPrice("gameitem_rocket_v", 1200);
		this.AddPrice("startitem_rocket", 0600);
		this.AddPrice("startitem_bomb", 0700);
		this.AddPrice("startitem_raygun", 0600);
		this.AddPrice("playon", 0600);
		this.AddPrice("life5", 0500);

		this.AddItem("com.qualenor.logalaxy.vip1", new IAPItem().SetCoin(0).SetInfinityLife(2592000).SetVIPTime(2592000).SetRealPrice(19.99f));
		// The base entry must already be in _itemMap. Otherwise GetItem returns null and the Copy
		// call throws NullReferenceException.
		this.AddItem("com.qualenor.logalaxy.vip1.off70", this.GetItem("com.qualenor.logalaxy.vip1").Copy().SetRealPrice(5.99f).SetSale(70));

		// Bundles built without SetRealPrice or SetSale keep realPrice 0 and sale 0.
		this.AddItem("com.qualenor.logalaxy.c0", new IAPItem().SetCoin(600));
		this.AddItem("com.qualenor.logalaxy.c1", new IAPItem().SetCoin(3200));
		this.AddItem("com.qualenor.logalaxy.c2", new IAPItem().SetCoin(6600).SetInfinityLife(3600 * 3).SetRealPrice(9.99f));
		this.AddItem("com.qualenor.logalaxy.c3", new IAPItem().SetCoin(24000).SetInfinityLife(3600 * 24).SetRealPrice(29.99f));
		this.AddItem("com.qualenor.logalaxy.c4", new IAPItem().SetCoin(72000).SetInfinityLife(3600 * 72).SetRealPrice(59.99f));
		this.AddItem("com.qualenor.logalaxy.c2.off50", this.GetItem("com.qualenor.logalaxy.c2").Copy().SetRealPrice(4.99f).SetSale(50));
		this.AddItem("com.qualenor.logalaxy.c2.off70", this.GetItem("com.qualenor.logalaxy.c2").Copy().SetRealPrice(2.99f).SetSale(70));
		this.AddItem("com.qualenor.logalaxy.c3.off50", this.GetItem("com.qualenor.logalaxy.c3").Copy().SetRealPrice(14.99f).SetSale(50));
		this.AddItem("com.qualenor.logalaxy.c3.off70", this.GetItem("com.qualenor.logalaxy.c3").Copy().SetRealPrice(8.99f).SetSale(70));
		this.AddItem("com.qualenor.logalaxy.c4.off50", this.GetItem("com.qualenor.logalaxy.c4").Copy().SetRealPrice(29.99f).SetSale(50));
		this.AddItem("com.qualenor.logalaxy.c4.off70", this.GetItem("com.qualenor.logalaxy.c4").Copy().SetRealPrice(17.99f).SetSale(70));
	}

	/// <summary>
	/// Although declared after the constructor, this instance field initializer runs before the
	/// constructor body, so AddItem can use the map.
	/// </summary>
	private Dictionary<string, IAPItem> _itemMap = new Dictionary<string, IAPItem>();
	/// <summary>
	/// Returns null for an unknown id instead of throwing, unlike GetPrice.
	/// </summary>
	public IAPItem GetItem(string id)
	{
		if (this._itemMap.ContainsKey(id) == false)
		{
			return null;
		}

		return this._itemMap[id];
	}
	/// <summary>
	/// Stamps the key onto the item and replaces any earlier entry with the same id.
	/// </summary>
	private void AddItem(string id, IAPItem item)
	{
		item.itemId = id;
		this._itemMap[id] = item;
	}
}

/// <summary>
/// Describes one purchasable bundle. Each Set method changes this instance and returns it, so calls
/// can chain as in IAPConfig's constructor.
/// </summary>
public class IAPItem
{
	public string itemId;
	public CryptLong price = new CryptLong(0);
	public CryptLong coin = new CryptLong(0);
	public CryptLong life = new CryptLong(0);
	public CryptLong infinityLife = new CryptLong(0);
	public CryptLong vipTime = new CryptLong(0);
	public Dictionary<string, CryptLong> items = new Dictionary<string, CryptLong>();
	public float realPrice;
	public int sale;

	public IAPItem()
	{
	}

	/// <summary>
	/// Wraps the current values in new objects, so Set calls on the copy leave the source bundle
	/// unchanged. itemId is copied too and later overwritten by AddItem.
	/// </summary>
	public IAPItem Copy()
	{
		var item = new IAPItem();
		item.itemId = this.itemId;
		item.price = new CryptLong(this.price.Get());
		item.coin = new CryptLong(this.coin.Get());
		item.life = new CryptLong(this.life.Get());
		item.infinityLife = new CryptLong(this.infinityLife.Get());
		item.vipTime = new CryptLong(this.vipTime.Get());
		item.realPrice = this.realPrice;
		item.sale = this.sale;

		return item;
	}
	public IAPItem SetSale(int sale)
	{
		this.sale = sale;
		return this;
	}
	public IAPItem SetRealPrice(float price)
	{
		this.realPrice = price;
		return this;
	}

	public IAPItem SetPrice(int price)
	{
		this.price.Set(price);
		return this;
	}
	public IAPItem SetCoin(int coin)
	{
		this.coin.Set(coin);
		return this;
	}
	public IAPItem SetLife(int life)
	{
		this.life.Set(life);
		return this;
	}
	public IAPItem SetInfinityLife(int life)
	{
		this.infinityLife.Set(life);
		return this;
	}
	public IAPItem SetVIPTime(int viptime)
	{
		this.vipTime.Set(viptime);
		return this;
	}
	/// <summary>
	/// Uses Dictionary.Add, so setting the same item id twice on one bundle throws
	/// ArgumentException.
	/// </summary>
	public IAPItem SetItemCount(string itemid, int count)
	{
		this.items.Add(itemid, new CryptLong(count));
		return this;
	}
}
