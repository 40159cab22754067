// Stands in for DOTween (DG.Tweening): DOTweenModuleSprite, tweens on SpriteRenderer.
using UnityEngine;

namespace DG.Tweening
{
	public static class DOTweenModuleSprite
	{
		public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
		{
			return TweenBuilder.Fade(target, () => target.color, x => target.color = x, endValue, duration);
		}
	}
}
