// Stands in for DOTween (DG.Tweening): DOTweenModuleUI, tweens on uGUI objects.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public static class DOTweenModuleUI
	{
		public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
		{
			return TweenBuilder.Float(target, () => target.alpha, x => target.alpha = x, endValue, duration);
		}

		public static Tweener DOFade(this Graphic target, float endValue, float duration)
		{
			return TweenBuilder.Fade(target, () => target.color, x => target.color = x, endValue, duration);
		}

		public static Tweener DOFade(this Image target, float endValue, float duration)
		{
			return TweenBuilder.Fade(target, () => target.color, x => target.color = x, endValue, duration);
		}

		public static Tweener DOFade(this Text target, float endValue, float duration)
		{
			return TweenBuilder.Fade(target, () => target.color, x => target.color = x, endValue, duration);
		}

		public static Tweener DOColor(this Image target, Color endValue, float duration)
		{
			return TweenBuilder.Col(target, () => target.color, x => target.color = x, endValue, duration);
		}

		public static Tweener DOFillAmount(this Image target, float endValue, float duration)
		{
			if (endValue > 1f) endValue = 1f;
			else if (endValue < 0f) endValue = 0f;
			return TweenBuilder.Float(target, () => target.fillAmount, x => target.fillAmount = x, endValue, duration);
		}

		public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.V2(target, () => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, snapping);
		}

		public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.Float(target, () => target.anchoredPosition.y, y => { var p = target.anchoredPosition; p.y = y; target.anchoredPosition = p; }, endValue, duration, snapping);
		}

		public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.V2(target, () => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, snapping);
		}

		public static Tweener DOHorizontalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.Float(target, () => target.horizontalNormalizedPosition, x => target.horizontalNormalizedPosition = x, endValue, duration, snapping);
		}
	}
}
