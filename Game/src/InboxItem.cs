/*
 * Fills one inbox row from a group of messages and reports clicks on its button. SetMessages wires
 * the "btn" child to OnClickedButton, adds sender profile pictures under "profileGroup", and picks
 * the icon, button label code and localized body text from the first message's type. When the
 * button is clicked, OnClickedButton passes this row and the array given to SetMessages to whoever
 * assigned OnClicked. OnDestroy drops both references.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class InboxItem : MonoBehaviourEx 
{
    public bool AdsLives = false;
	public int Row = -1;
    /// <summary>
    /// The array passed to SetMessages, handed unchanged to OnClicked listeners; it is null after
    /// destroy or when SetMessages got null.
    /// </summary>
    Message[] _msgs;
	/// <summary>
	/// Assigned by the owner of the row and invoked with this item and its messages when the button
	/// is clicked.
	/// </summary>
	public UnityAction<InboxItem, Message[]> OnClicked;

    protected override void OnDestroy ()
    {
        base.OnDestroy ();
        
        _msgs = null;
        
        OnClicked = null;
    }

	/// <summary>
	/// The button is wired before the null check, so with a null array the row stays clickable and
	/// a click passes null to OnClicked.
	/// </summary>
	public void SetMessages (Message[] msgs)
    {
        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "btn");
        btn.OnClicked = OnClickedButton;

        _msgs = msgs;

        if (_msgs == null)
            return;

        var pg = TransformUtil.FindComponent<UIAlignHelper>(transform, "profileGroup");

        // Profile pictures are capped at five: with 8 messages, 5 avatars are created but the text
        // below still counts all 8.
        for (int i = 0; i < msgs.Length && i < 5; i ++)
        {
            FBImage prefab = Common.Instance.InstantiateResource<FBImage>("prefabs/popup/message/inboxItemProfile", pg.transform);
            
            prefab.RectTransform.anchoredPosition = Vector2.zero;

            prefab.SetById(msgs[i].senderFBID);
        }

        // Lays out the avatars just added, which were each placed at a zero anchored position.
        pg.Refresh();

        Image icon = TransformUtil.FindComponent<Image>(transform, "icon");
        MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(transform, "txt");
        MultiLangHelper btnTxt = TransformUtil.FindComponent<MultiLangHelper>(btn.transform, "txt");

        // Only the first message's type chooses the branch for the whole group. The four cases are
        // coins received, coins asked for, a life received, and any other type, which is shown as
        // a life request.
        if (msgs[0].type == Message.Type.ReceiveSendCoin)
        {
            btnTxt.Code = "accept";
            icon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_coin_collect");

            if (msgs.Length == 1)
            {
                string body = MultiLang.Get("inbox_send_coin");
                // "$$1" must be replaced before "$$" because "$$" is a prefix of it; in the other
                // order the "$$" inside "$$1" would take the name and leave a stray "1".
                body = body.Replace("$$1", Message.Coin.ToString("n0"));

                if (FBHelper.Instance.AllFriends.ContainsKey(msgs[0].senderFBID))
                {
                    // The sender's name is looked up in AllFriends by senderFBID and wrapped in a
                    // rich-text color tag.
                    txt.Text.text = body.Replace("$$", "<color=#005078>" + FBHelper.Instance.AllFriends[msgs[0].senderFBID] + "</color>");
                }
                else
                {
                    // Senders who are not in the friends list are shown under the name from the
                    // "soltelio" string.
                    txt.Text.text = body.Replace("$$", "<color=#005078>" + MultiLang.Get("soltelio") + "</color>");
                }
            }
            else
            {
                string body = MultiLang.Get("inbox_send_coin2");
                // The total is Message.Coin times the number of messages, grouped by "n0". For
                // example, Coin 100 with 3 messages shows "300", and "$$" then becomes the count
                // 3.
                body = body.Replace("$$1", (Message.Coin * msgs.Length).ToString("n0"));
                txt.Text.text = body.Replace("$$", "<color=#005078>" + msgs.Length.ToString() + "</color>");
            }
        }
		else if (msgs[0].type == Message.Type.ReceiveAskCoin)
		{
            // Requests get a "send" label and received gifts get "accept", so the label matches
            // what the click will do.
            btnTxt.Code = "send";
            icon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_coin");
            
            if (msgs.Length == 1)
            {
                if (FBHelper.Instance.AllFriends.ContainsKey(msgs[0].senderFBID))
                {
                    txt.Text.text = MultiLang.Get("inbox_ask_coin").Replace("$$", "<color=#005078>" + FBHelper.Instance.AllFriends[msgs[0].senderFBID] + "</color>");
                }
                else
                {
                    txt.Text.text = MultiLang.Get("inbox_ask_coin").Replace("$$", "<color=#005078>" + MultiLang.Get("soltelio") + "</color>");
                }
            }
            else
            {
                txt.Text.text = MultiLang.Get("inbox_ask_coin2").Replace("$$", "<color=#005078>" + msgs.Length.ToString() + "</color>");
            }
		}
        else if (msgs[0].type == Message.Type.ReceiveSendLife)
        {
            btnTxt.Code = "accept";
            icon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_heart02");
        
            if (msgs.Length == 1)
            {
                if (FBHelper.Instance.AllFriends.ContainsKey(msgs[0].senderFBID))
                {
                    txt.Text.text = MultiLang.Get("inbox_send").Replace("$$", "<color=#005078>" + FBHelper.Instance.AllFriends[msgs[0].senderFBID] + "</color>");
                }
                else
                {
                    txt.Text.text = MultiLang.Get("inbox_send").Replace("$$", "<color=#005078>" + MultiLang.Get("soltelio") + "</color>");
                }
            }
            else
            {
                txt.Text.text = MultiLang.Get("inbox_send2").Replace("$$", "<color=#005078>" + msgs.Length.ToString() + "</color>");
            }
        }
        else
        {
            btnTxt.Code = "send";
            icon.sprite = Common.Instance.LoadResource<Sprite>("ui/common/img_heart03");
        
            if (msgs.Length == 1)
            {
                if (FBHelper.Instance.AllFriends.ContainsKey(msgs[0].senderFBID))
                {
                    txt.Text.text = MultiLang.Get("inbox_ask").Replace("$$", "<color=#005078>" + FBHelper.Instance.AllFriends[msgs[0].senderFBID] + "</color>");
                }
                else
                {
                    txt.Text.text = MultiLang.Get("inbox_ask").Replace("$$", "<color=#005078>" + MultiLang.Get("soltelio") + "</color>");
                }
            }
            else
            {
                txt.Text.text = MultiLang.Get("inbox_ask2").Replace("$$", "<color=#005078>" + msgs.Length.ToString() + "</color>");
            }
        }
        
        // Resizes the icon to the pixel size of the sprite just assigned, since each type uses a
        // different sprite.
        icon.SetNativeSize();

        // Both text helpers are refreshed after their Code or text changed so the new content is
        // applied.
        txt.Refresh();
        btnTxt.Refresh();
	}

    /// <summary>
    /// Matches the ButtonHelper callback signature; the button and the click position are ignored.
    /// </summary>
    void OnClickedButton (ButtonHelper btn, Vector2 p)
    {
        if (OnClicked != null)
            OnClicked(this, _msgs);
    }
}
