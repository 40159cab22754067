/*
 * Shows the popup telling the user to update the app. The confirm button opens the app store. The
 * body is the localized "update_desc2" text filled with the saved release notes and the saved
 * server version, and a second label shows the version that is running now.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 앱이 구버전이니 업데이트해야 하는 팝업
/// </summary>
public class AppVerUpPopup : BasePopup
{
	protected override void Started ()
	{
		base.Started();

		ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnConfirm");
		btn.OnClicked = OnClickedUpdate;

        string update = SaveHelper.Instance.GetString("appVerContent");
        if(string.IsNullOrEmpty(update))
        {
            update = Environment.NewLine + Environment.NewLine;
        }
        else
        {
            update = Environment.NewLine + Environment.NewLine + update + Environment.NewLine + Environment.NewLine;
        }

        // "$$1" must be replaced before "$$". Otherwise the shorter token would eat the start of
        // "$$1" and leave a stray "1" after the server version.
        string body = MultiLang.Get("update_desc2").Replace("$$1", update);
        body = body.Replace("$$", SaveHelper.Instance.GetString("serverAppVer"));

		Text text = TransformUtil.FindComponent<Text>(transform, "bg/txt");
		text.text = body;

        // 현재 버전 표시
        text = TransformUtil.FindComponent<Text>(transform, "bg/txtVer");
        text.text = "current. " + Application.version;
	}

	void OnClickedUpdate(ButtonHelper btn, Vector2 p)
	{
		Platform.OpenAppstore();
	}
}
