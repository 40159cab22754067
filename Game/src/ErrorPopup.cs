/*
 * Shows a modal error with a title, a description and an optional image, closed by its confirm
 * button through Close(true). Each static factory loads the "error" popup, fills it through Init
 * with localized text and returns it. There is one factory each for lost connection, a general
 * failure and scheduled maintenance.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

// エラーポップアップ
public class ErrorPopup : BasePopup
{
	public ErrorPopup() {
	}

	protected override void Started ()
	{
		base.Started ();
		TransformUtil.FindComponent<ButtonHelper>(transform,"btnConfirm").OnClicked = ((ButtonHelper btn, Vector2 p) => {
			Close(true);
		});
	}

    /// <summary>
    /// Texts are written inside OnStarted. The image changes only when imgPath is given: it is
    /// sized to its sprite, then scaled uniformly by imgScale.
    /// </summary>
    public void Init(string title, string desc, string imgPath = null, float imgScale = 1f) {
        OnStarted (() => {
            TransformUtil.FindComponent<Text> (this.transform, "titleBoard/title").text = title;
            TransformUtil.FindComponent<Text> (this.transform, "desc").text = desc;

            if (imgPath != null) {
                var img = TransformUtil.FindComponent<Image>(this.transform, "Image");
                img.sprite = Common.Instance.LoadResource<Sprite>(imgPath);
                img.SetNativeSize();
                img.transform.localScale = new Vector3(imgScale, imgScale, 1);
            }
        });
	}

    public static ErrorPopup InternetError() {
        var popup = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
        popup.Init(MultiLang.Get("error"), MultiLang.Get("check_internet2"));
        return popup;
    }

    public static ErrorPopup SomethingWentWrong() {
        var popup = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
        popup.Init(MultiLang.Get("error"), MultiLang.Get("something_wrong")+Environment.NewLine+MultiLang.Get("try_later"));
        return popup;
    }

    public static ErrorPopup Maintenance(long time) {
        var popup = PopupManager.Instance.LoadPopup<ErrorPopup>("error");
        // time is a Unix timestamp converted to local time. It is formatted as month-day plus the
        // short time, without zero padding, and substituted for "$$" in the localized description.
        var date = Util.UnixTimeStampToDateTime(time).ToLocalTime();
        string strTime = date.Month+"-"+date.Day+" "+date.ToShortTimeString();
        popup.Init(MultiLang.Get("maintenance"), MultiLang.Get("desc_maintanence").Replace("$$", strTime), "ui/cha/img_newlevel", 0.9f);
        return popup;
    }
}
