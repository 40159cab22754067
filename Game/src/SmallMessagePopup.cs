/*
 * Small popup whose confirm button closes it through the inherited OnClickedClose, and whose
 * SetText fills any Text child found by path.
 */
using UnityEngine;

public class SmallMessagePopup : BasePopup
{
	protected override void Started()
	{
		base.Started();
		ButtonHelper btnClose = TransformUtil.FindComponent<ButtonHelper>(transform, "btnConfirm");
		btnClose.OnClicked = OnClickedClose;
	}

	public void SetText(string path, string text)
	{
		TransformUtil.FindComponent<UnityEngine.UI.Text>(transform, path).text = text;
	}
}
