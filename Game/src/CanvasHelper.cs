using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(CanvasScaler))]
public class CanvasHelper : MonoBehaviourEx
{
	public float Match;

	public float SafeTop;
	public float SafeBottom;

	protected virtual void CalcMatch()
	{
		// A value of 1 makes the scaler match height.
		if (Util.IsRatio34())
		{
			Match = 1;

		}
		else if (Camera.main.aspect <= 0.6f)
		{
			// For narrow screens (aspect 0.6 or less) the match follows the screen ratio linearly.
			Match = 0.1888f + Util.GetScreenRatio() * 0.1912f;
		}
	}

	protected override void Started()
	{
		base.Started();
		
		CalcMatch();
		GetComponent<CanvasScaler>().matchWidthOrHeight = Match;

		if(Common.IsOnSafeArea()) {
			// SafeBottom is the canvas height of the safe area's lower edge, and SafeTop is the
			// distance from its upper edge to the canvas top.
			var screen_pos = TransformUtil.ScreenToCanvasPos(new Vector2(0,Common.SafeArea.y), new Vector2(0, 0), RectTransform);
			SafeBottom = screen_pos.y;
			screen_pos = TransformUtil.ScreenToCanvasPos(new Vector2(0, Common.SafeArea.y + Common.SafeArea.height), new Vector2(0, 0), RectTransform);
			SafeTop = RectTransform.rect.height - screen_pos.y;
		}

		var safeBg = transform.Find("safearea_bg");
		if(safeBg != null) {
			if(Common.IsOnSafeTop()) {
				safeBg.gameObject.SetActive(true);
			} else {
				// The safe-area background is removed rather than hidden when there is no top
				// inset.
				TransformUtil.Destroy(safeBg);
			}
		}
	}

	/***
	 * Adjust SafeArea for all child 
	 * if child's anchorMin is bottom, move y+
	 * else if child's anchorMin is top, move y-
	 **/
	public void AdjustChildrenSafeArea(Transform target)
	{
		// The insets are computed lazily here only when Started has not filled them, because both
		// still being 0 means they were never set.
		if (Common.IsOnSafeArea() && SafeBottom == 0 && SafeTop == 0)
		{
			var sizeScreen = new Vector2(0, Common.SafeArea.y);
			var sizeTarget = new Vector2(0, 0);
			var sizePos = TransformUtil.ScreenToCanvasPos(sizeScreen, sizeTarget, RectTransform);
			SafeBottom = sizePos.y;

			sizeScreen = new Vector2(0, Common.SafeArea.y + Common.SafeArea.height);
			sizeTarget = new Vector2(0, 0);
			sizePos = TransformUtil.ScreenToCanvasPos(sizeScreen, sizeTarget, RectTransform);
			SafeTop = RectTransform.rect.height - sizePos.y;
		}

		AdjustChildrenSafeArea(target, SafeBottom, SafeTop);
	}

	/***
	 * Adjust SafeArea for all child 
	 * if child's anchorMin is bottom, move y+
	 * else if child's anchorMin is top, move y-
	 **/
	public void AdjustChildrenSafeArea(Transform target, float bottomY, float topY)
	{
		for (var i = 0; i < target.childCount; i++)
		{
			var child = target.GetChild(i);
			var rectTransf = child.GetComponent<RectTransform>();
			if (rectTransf == null) continue;
			// Skips children anchored at the vertical middle, children stretched vertically, and
			// objects already named for the safe area.
			if (Util.IsClose(rectTransf.anchorMin.y, 0.5f) || !Util.IsClose(rectTransf.anchorMin.y, rectTransf.anchorMax.y) || rectTransf.name.IndexOf("safearea") > -1)
				continue;

			var v = rectTransf.anchoredPosition;
			// Bottom-anchored children move up by bottomY and top-anchored ones move down by topY;
			// other anchor heights are left unchanged.
			if (Util.IsClose(rectTransf.anchorMin.y, 0f))
				v.y = v.y + bottomY;
			else if (Util.IsClose(rectTransf.anchorMin.y, 1f))
				v.y = v.y - topY;

			rectTransf.anchoredPosition = v;
		}
	}

	/***
	 * Adjust SafeArea for target
	 * if target's anchorMin is bottom, move y+
	 * else if target's anchorMin is top, move y-
	 **/
	public void AdjustTargetSafeArea(RectTransform target)
	{

		if (Common.IsOnSafeArea() && SafeBottom == 0 && SafeTop == 0)
		{
			var sizeScreen = new Vector2(0, Common.SafeArea.y);
			var sizeTarget = new Vector2(0, 0);
			var sizePos = TransformUtil.ScreenToCanvasPos(sizeScreen, sizeTarget, RectTransform);
			SafeBottom = sizePos.y;

			sizeScreen = new Vector2(0, Common.SafeArea.y + Common.SafeArea.height);
			sizeTarget = new Vector2(0, 0);
			sizePos = TransformUtil.ScreenToCanvasPos(sizeScreen, sizeTarget, RectTransform);
			SafeTop = RectTransform.rect.height - sizePos.y;
		}

		AdjustTargetSafeArea(target, SafeBottom, SafeTop);
	}

	/***
	 * Adjust SafeArea for target
	 * if target's anchorMin is bottom, move y+
	 * else if target's anchorMin is top, move y-
	 **/
	public void AdjustTargetSafeArea(RectTransform target, float bottomY, float topY)
	{
		if (target == null) return;
		// Middle-anchored or vertically stretched targets are left in place.
		if (Util.IsClose(target.anchorMin.y, 0.5f) || !Util.IsClose(target.anchorMin.y, target.anchorMax.y)) return;

		var v = target.anchoredPosition;
		if (Util.IsClose(target.anchorMin.y, 0f))
			v.y = v.y + bottomY;
		else if (Util.IsClose(target.anchorMin.y, 1f))
			v.y = v.y - topY;

		target.anchoredPosition = v;
	}
}
