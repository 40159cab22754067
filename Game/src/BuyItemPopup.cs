/*
 * Shows a popup for buying one item with in-game coins. A caller sets it up through SetItem, which
 * maps the item id to a base item and a discount. It also picks a pack size and fills the icon,
 * the texts and the prices from a shared static table. Pressing buy either sends the user to the
 * coin shop when coins are short, or asks the server to buy the base item at the shown price and
 * count. On success it stores an expiry timestamp, raises ChangedUserInfo and closes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine.Events;

public class BuyItemPopup : BasePopup
{
    public bool Bought = false;
    string _itemid;
    int _orgPrice = 0;
    /// <summary>
    /// Count and price are kept as CryptInt and read back with Get() whenever they are shown or
    /// sent.
    /// </summary>
    CryptInt _count = new CryptInt(0);
    CryptInt _price = new CryptInt(0);
    ButtonHelper _btnBuy;
    private class Info
    {
        public Sprite sprite;
        public string titleCode;
        public string descCode;
    }

    /// <summary>
    /// Created lazily by the first SetItem and shared by every instance. Because of the null check
    /// it is built only once, which keeps Dictionary.Add from throwing on the repeated keys.
    /// </summary>
    static Dictionary<string, Info> _infos;
    static void AddInfo(string itemid, string path, string titleCode, string descCode)
    {
        Info info = new Info();
        info.titleCode = titleCode;
        info.descCode = descCode;
        info.sprite = Common.Instance.LoadResource<Sprite>(path);
        _infos.Add(itemid, info);
    }

    static void InitStatic()
    {
        _infos = new Dictionary<string, Info>();
        AddInfo("infinitylife", "ui/common/img_heart", "ulives", "desc_ulives");
        AddInfo("startitem_rocket", "ui/shop_item/startitem_rocket", "rocket", "desc_startitem_rocket");
        AddInfo("startitem_bomb", "ui/shop_item/startitem_bomb", "bomb", "desc_startitem_bomb");
        AddInfo("startitem_raygun", "ui/shop_item/startitem_raygun", "raygun", "desc_startitem_raygun");
        AddInfo("gameitem_hammer", "ui/shop_item/gameitem_hammer", "hammer", "desc_gameitem_hammer");
        AddInfo("gameitem_rocket_h", "ui/shop_item/gameitem_rocket_h", "rocket", "desc_gameitem_rocket_h");
        AddInfo("gameitem_rocket_v", "ui/shop_item/gameitem_rocket_v", "rocket", "desc_gameitem_rocket_v");
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        _btnBuy = null;
    }

	protected override void Started ()
	{
        base.Started();
        
        Transform itembg1 = transform.Find("itembg1");
		// Spins the background by 360 degrees every 36 seconds, linearly and without end.
		itembg1.DORotate(new Vector3(0, 0, 360), 36, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).SetLoops(-1);

        _btnBuy = TransformUtil.FindComponent<ButtonHelper>(transform, "btnBuy");
        _btnBuy.AutoDisable = 1;
		_btnBuy.OnClicked = OnClickedBuy;
	}

    public void SetItem(string itemid)
    {
        if(_infos == null)
        {
            InitStatic();
        }

        Info info = null;
        _itemid = itemid;

        // The displayed price is read here. OnClickedBuy reads the price again from IAPConfig for
        // the coin check, but the server request uses this stored value.
        _orgPrice = IAPConfig.Instance.GetOrgPrice(itemid);
        _price = new CryptInt(IAPConfig.Instance.GetPrice(itemid));
        
        int off = 0;
        // This id is a 70% discount on "infinitylife". Its count is a duration in seconds (604800
        // = 7 days) rather than a quantity, so the time label is shown instead of the item icon.
        if(itemid == "infinitylife7_off70")
        {
            off = 70;
            _orgItemId = "infinitylife";
            info = _infos[_orgItemId];
            _count.Set(604800);
            
            Transform trItem = transform.Find("item");
            trItem.gameObject.SetActive(false);

            Image ulives = TransformUtil.FindComponent<Image>(transform, "ulives");
            ulives.gameObject.SetActive(true);

            long remainSec = _count.Get();
            long remainDay = remainSec / 86400;
            MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(ulives.transform, "txt");
            // 604800 / 86400 gives 7, so it shows the day text with 7. A single day (86400) gives
            // 1, which is not > 1, so it falls back to hours and shows 24.
            if(remainDay > 1)
            {
                txt.SetText(MultiLang.Get("#dd").Replace("$$", remainDay.ToString()));
            }
            else
            {
                long remainHour = remainSec / 3600;
                txt.SetText(MultiLang.Get("#hh").Replace("$$", remainHour.ToString()));
            }
        }
        else
        {
            // 구매 갯수
            _count.Set(3);

            // Any id listed in SaleGameItems is a 30% deal that gives 9 units instead of the usual
            // 3.
            for(int i = 0; i < ItemID.SaleGameItems.Length; i++)
            {
                if(ItemID.SaleGameItems[i] == itemid)
                {
                    off = 30;
                    break;
                }
            }

            if(off != 0)
            {   
                _count.Set(9);

                // The base id is the first GameItems entry that the sale id starts with, which is
                // found through IndexOf == 0. The base id picks the info entry and is the id sent
                // to the server.
                for(int i = 0; i < ItemID.GameItems.Length; i++)
                {
                    if(itemid.IndexOf(ItemID.GameItems[i]) == 0)
                    {
                        _orgItemId = ItemID.GameItems[i];
                        break;
                    }
                }
            }
            else
            {
                _orgItemId = itemid;
            }

            // The indexer throws when the base id has no entry, so each id passed to SetItem must
            // resolve to one of the keys registered in InitStatic.
            info = _infos[_orgItemId];

            Transform ulives = transform.Find("ulives");
            ulives.gameObject.SetActive(false);

            Image item = TransformUtil.FindComponent<Image>(transform, "item");
            item.gameObject.SetActive(true);
            item.sprite = info.sprite;
            item.SetNativeSize();
            
            ImageText itemCount = TransformUtil.FindComponent<ImageText>(item.transform, "count");
            itemCount.Text = "x" + _count.Get();
        }

		MultiLangHelper titleHelper = TransformUtil.FindComponent<MultiLangHelper>(transform, "titleBoard/txtTitle");
		titleHelper.Code = info.titleCode;
        titleHelper.Refresh();

		MultiLangHelper descHelper = TransformUtil.FindComponent<MultiLangHelper>(transform, "txtDesc");
		descHelper.Code = info.descCode;
        descHelper.Refresh();

        UIAlignHelper align = TransformUtil.FindComponent<UIAlignHelper>(transform, "btnBuy");
        Text txtPrice = TransformUtil.FindComponent<Text>(align.transform, "txtPrice");
        txtPrice.text = _price.Get().ToString();

        // With no discount, both the percent badge and the crossed-out original price are hidden.
        // Refresh then realigns the button contents after their visibility has changed.
        if(off == 0)
        {
            Transform offBg = transform.Find("off_bg");
            offBg.gameObject.SetActive(false);

            Transform trOrgPrice = align.transform.Find("orgPrice");
            trOrgPrice.gameObject.SetActive(false);
        }
        else
        {
            Transform offBg = transform.Find("off_bg");
            offBg.gameObject.SetActive(true);
            Text txtOffPercenet = TransformUtil.FindComponent<Text>(transform.Find("off_bg"), "%");
            txtOffPercenet.text = off + "%";

            Text txtOrgPrice = TransformUtil.FindComponent<Text>(align.transform, "orgPrice");
            txtOrgPrice.gameObject.SetActive(true);
            txtOrgPrice.text = _orgPrice.ToString();
        }

        align.Refresh();
    }

    string _orgItemId;
    private void OnClickedBuy(ButtonHelper btn, Vector2 p)
    {
        int price = IAPConfig.Instance.GetPrice(_itemid);
        // When coins are short, it opens the coin shop and tags the source with this item id. On
        // close it re-arms the buy button, since it auto-disables on each click.
        if(price > UserInfo.Instance.Coin)
        {
            CoinShopPopup popup = CoinShopPopup.Load(Common.Where + "/buyItem/" + _itemid);
            popup.OnClosed = () =>
            {
                _btnBuy.SetAutoDisable(1, true);
            };
            return;
        }

        _btnBuy.Animation = false;
        // Converts the button's local position through its parent into world space. That point is
        // where the life animation starts.
        Vector3 from = btn.transform.parent.TransformPoint(btn.transform.localPosition);
        
        // The server gets the base id with the stored price and count, while analytics logs the
        // original id, such as the discounted one.
        ReqManager.Instance.BuyItem(_orgItemId, delegate(System.Collections.IDictionary response)
        {
            // Send Analytics
            AnalyticsHelper.SendBuyItem(Common.Where, _itemid);

            if(_orgItemId == "infinitylife")
            {
                // For unlimited lives, ChangedUserInfo is raised one second later so that it
                // follows the throw animation. "uoft" is set to eight days (691200 s) after now.
                PopupManager.Instance.ThrowInfinityLife(from, 1, null);
                DOVirtual.DelayedCall(1, delegate
                {
                    EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
                });

                //처음 무제한 뻗을시 타이머 refresh
                SaveHelper.Instance.Put("uoft", Util.NowUnixTimeStamp() + 691200L);
            }
            else
            {
                // Any other item sets "ioft" to two days (172800 s) after now and raises
                // ChangedUserInfo at once.
                SaveHelper.Instance.Put("ioft", Util.NowUnixTimeStamp() + 172800L);
                EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
            }

            Close();

        }, _price.Get(), _count.Get());
    }
}
