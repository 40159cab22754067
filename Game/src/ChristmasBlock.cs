/*
 * Runs a three-hit gift obstacle: ApplyProperties fixes its life at 3, OnBounce and ResetAni pick
 * animations by life, and each hit goes through OnChangedLife to a break effect for that stage. On
 * final removal PlayRemoveAni scores the block, floats its gift sprite on a pooled renderer,
 * records ItemIdx in the session and signals removal afterwards. Sprites are cached in a static
 * map shared by all blocks.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using DG.Tweening;


public class ChristmasBlock : CrushableObstacle
{
	public int ItemIdx;

	private static Dictionary<int, Sprite> spriteMap = new Dictionary<int, Sprite>();
	private static CryptInt _score = new CryptInt(250);

	public static Sprite GetSprite(int itemIdx)
	{
		if (spriteMap.ContainsKey(itemIdx))
			return spriteMap[itemIdx];

		// Index 0 loads the file with suffix 01, and the loaded sprite is cached so each index
		// loads once.
		Sprite s = Common.Instance.LoadResource<Sprite>("prefabs/christmas/img/christmasgift_" + (itemIdx + 1).ToString("D2"));
		spriteMap[itemIdx] = s;
		return s;
	}

	/// <summary>
	/// Base score times InitLife/DefaultLife, rounded to tens: with a base of 250 and a ratio of
	/// 2/3, 16.7 rounds to 17, giving 170.
	/// </summary>
	public override int Score { get { return Mathf.RoundToInt(_score.Get() * (InitLife / (float)DefaultLife) / 10) * 10; } }

	public override void PlayRemoveAni(UnityAction callback = null, string with = null)
	{
		base.PlayRemoveAni(callback, with);
		AniHelper.Play("christmasgift_remove01");
		SoundManager.Instance.PlayEffect("ending_collectcoin");

		FireScoreEvent();

		DOVirtual.DelayedCall(0.1f, delegate
		{
			ShowRemoveEffect("christmasgift_remove01");

			Sprite ns = GetSprite(ItemIdx);
			Vector3 target = Util.Vec3(transform.localPosition, 0.1f);

			SpriteRenderer pieceInstance = EffectPool.Instance.GetItem<SpriteRenderer>("empty_sp", target, transform.parent);
			pieceInstance.sprite = ns;
			pieceInstance.color = Color.white;

			Sequence sq = DOTween.Sequence();
			// The sprite rises 0.5 units over MinVelocity seconds, then bounces back over 0.8 s;
			// the fade starts at 1.2 s and returns the renderer to the pool when done.
			sq.Append(pieceInstance.transform.DOLocalMoveY(target.y + 0.5f, MinVelocity, false));
			sq.Append(pieceInstance.transform.DOLocalMoveY(target.y, 0.8f, false).SetEase(Ease.OutBounce));
			pieceInstance.DOFade(0, MinVelocity).SetDelay(1.2f).OnComplete(delegate
			{
				pieceInstance.DOKill();
				EffectPool.Instance.ReleaseItem(pieceInstance);
			});

			// 나머지 처리
			DOVirtual.DelayedCall(1.5f, delegate
			{
				// Removal is signalled 1.6 s after PlayRemoveAni starts (0.1 s plus 1.5 s).
				Callback(CBID_REMOVE);
			}).SetTarget(this.transform);

			Session.ChristmasGiftCollected.Add(ItemIdx);

		}).SetTarget(this.transform);
	}

	void ShowRemoveEffect(string ei)
	{
		Transform effectInstance = EffectPool.Instance.GetItem<Transform>(ei, Util.Vec3(transform.localPosition, 0.1f), transform.parent);

		DOVirtual.DelayedCall(1.5f, delegate
		{
			EffectPool.Instance.ReleaseItem(effectInstance);
		}).SetTarget(effectInstance);
	}

	public override void OnReuse()
	{
		base.OnReuse();

		ResetAni();
	}

	void ResetAni()
	{
		if (Life == 1) AniHelper.Play("christmasgift_reset01");
		else if (Life == 2) AniHelper.Play("christmasgift_reset02");
		else AniHelper.Play("christmasgift_reset03");
	}

	public override void OnChangedLife(bool attacked)
	{
		base.OnChangedLife(attacked);

		// Only hits that leave life at 2 or 1 play a break effect; a change that isn't an attack
		// resets the animation.
		OnStarted(delegate {
			if (attacked)
			{
				if (Life == 2)
				{
					SoundManager.Instance.PlayEffect("obstacle_woodbox");
					AniHelper.Play("christmasgift_remove03");

					DOVirtual.DelayedCall(0.1f, delegate {
						ShowRemoveEffect("christmasgift_remove03");
					}).SetTarget(this.transform);
				}
				else if (Life == 1)
				{
					SoundManager.Instance.PlayEffect("obstacle_woodbox");
					AniHelper.Play("christmasgift_remove02");
					
					DOVirtual.DelayedCall(0.1f, delegate {

						ShowRemoveEffect("christmasgift_remove02");

						Transform coverInstance = EffectPool.Instance.GetItem<Transform>(
							"christmasgift_cover",
							Camera.main.transform);

						// The cover is parented to the main camera but placed at the block's world
						// position at z 0.105, and it spins a full turn every 5 s until DropEffect
						// ends and pools it.
						Vector3 p = transform.position;
						p.z = 0.105f;
						coverInstance.position = p;
						coverInstance.DOLocalRotate(new Vector3(0, 0, 360), 5, RotateMode.LocalAxisAdd).SetLoops(-1);
						coverInstance.GetComponent<DropEffect>().Play(() => {
							EffectPool.Instance.ReleaseItem(coverInstance);
						});
					}).SetTarget(this.transform);
				}
			}
			else
			{
				ResetAni();
			}
		});
	}

	public override void OnBounce()
	{
		if (Life == 3) AniHelper.Play("christmasgift_drop03");
		else if (Life == 2) AniHelper.Play("christmasgift_drop02");
		else AniHelper.Play("christmasgift_drop01");
	}

	public override void ApplyProperties(Dictionary<string, object> properties)
	{
		base.ApplyProperties(properties);

		InitLife = Life = 3;
	}
}
