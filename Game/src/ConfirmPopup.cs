/*
 * Shows a yes/no popup. Confirm sets Confirmed and closes, while cancel uses the base close
 * handler, which leaves Confirmed false. Either button may be absent from the prefab, and both
 * auto-disable after a click.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

public class ConfirmPopup : BasePopup
{
    public bool Confirmed = false;

	protected override void Started ()
	{
		base.Started();

        ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnConfirm");
        if(btn != null)
        {
            btn.AutoDisable = 1;
            btn.OnClicked = OnClickedConfirm;
        }

        btn = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnCancel");
        if(btn != null)
        {
            btn.AutoDisable = 1;
            btn.OnClicked = OnClickedClose;
        }
    }

    /// <summary>
    /// Writes text into the Text component found at the given path under this popup.
    /// </summary>
    public void setText(string path, string text)
    {
        Text txt = TransformUtil.FindComponent<Text>(transform, path);
        txt.text = text;
    }

    void OnClickedConfirm(ButtonHelper btn, Vector2 p)
    {
        Confirmed = true;
        Close();
    }
}
