/*
 * A special board block that, when used, plays a charge-up animation and then flies a pooled
 * rocket effect across one full row or column, attacking the cells it passes. Use locks the path,
 * waits for the ready animation's event, then either removes the block at once (raygun case) or
 * hands an EffectParams to Effect, whose callback removes the block and unlocks the path. Effect
 * drives a DOTween move: its update callback attacks the cells the sprite has already passed, and
 * its completion callback sweeps any cells left, releases the sprite and runs the callback.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

/// <summary>
/// Rocket block that reacts to the raygun by shaking, and whose static helpers are also callable
/// with a bare EffectParams.
/// </summary>
public class RocketBlock : SpecialBlock, IRaygunAttackable
{
	public RocketBlock()
	{
	}

	/// <summary>
	/// Read from the CryptInt field rather than from a plain constant.
	/// </summary>
	public override int Score
	{
		get
		{
			return RocketBlock._score.Get();
		}
	}

	/// <summary>
	/// Walks the whole row (columns 1 to 10) or the whole column (rows 1 to 11) through p and calls
	/// LockEmpty on each container that exists. The rows or columns outside these ranges are never
	/// touched.
	/// </summary>
	public static void LockPath(Page page, Position p, RocketBlock.DirectionType direction)
	{
		if (direction == RocketBlock.DirectionType.Horizontal)
		{
			for (p.col = 1; p.col < 11; p.col++)
			{
				BlockContainer container = page.GetContainer(p);
				if (container != null)
				{
					container.LockEmpty();
				}
			}
		}
		else
		{
			for (p.row = 1; p.row < 12; p.row++)
			{
				BlockContainer container2 = page.GetContainer(p);
				if (container2 != null)
				{
					container2.LockEmpty();
				}
			}
		}
	}

	/// <summary>
	/// Mirror of LockPath over the same cell ranges, calling UnlockEmpty. It should be given the
	/// same position and direction that were locked.
	/// </summary>
	public static void UnlockPath(Page page, Position p, RocketBlock.DirectionType direction)
	{
		if (direction == RocketBlock.DirectionType.Horizontal)
		{
			for (p.col = 1; p.col < 11; p.col++)
			{
				BlockContainer container = page.GetContainer(p);
				if (container != null)
				{
					container.UnlockEmpty();
				}
			}
		}
		else
		{
			for (p.row = 1; p.row < 12; p.row++)
			{
				BlockContainer container2 = page.GetContainer(p);
				if (container2 != null)
				{
					container2.UnlockEmpty();
				}
			}
		}
	}

	public static void Effect(RocketBlock.EffectParams pa)
	{
		// Time-attack levels shorten the flight: the 1 second move becomes 0.65 seconds.
		float timeScale = (!Session.IsTimeAttackLevel()) ? 1f : 0.65f;
		Position position = pa.from;
		// A useTime of -1 means "stamp now". Every attack in this flight shares this frame number,
		// so CanAttack can reject a block already hit in the same use.
		if (pa.useTime == -1)
		{
			pa.useTime = Time.frameCount;
		}
		// position is captured by all the nested callbacks and acts as a moving cursor, so each
		// cell is reached once across tween updates.
		TweenCallback action = delegate
		{
			Vector3 to;
			SoundManager.Instance.PlayEffect("item_fire_rocket", -1, null);
			if (pa.direction == RocketBlock.DirectionType.Horizontal)
			{
				// The sprite starts one cell before column 1, pushed further back by Block.Size.x
				// times MinVelocity so it enters from off the board.
				position.col = 1;
				to = Page.GetLocalPosition(position + new Position(-1, 0), 0.1f) - new Vector3(Block.Size.x * RocketBlock.MinVelocity, 0f, 0f);
			}
			else
			{
				position.row = 1;
				to = Page.GetLocalPosition(position + new Position(0, -1), 0.1f) - new Vector3(0f, Block.Size.y * RocketBlock.MinVelocity, 0f);
			}
			// The pooled item may still carry tweens from an earlier use, so they are killed and
			// its scale is reset before it is reused.
			MonoBehaviourEx item = EffectPool.Instance.GetItem<MonoBehaviourEx>(pa.effectId, to, pa.page.BlockParent);
			item.transform.DOKill(false);
			item.transform.localScale = Vector3.one;
			item.OnStarted(delegate
			{
				item.GetComponent<Animator>().Play("fire_rocket");
				item.transform.localRotation = Quaternion.Euler(0f, 0f, (float)((pa.direction != RocketBlock.DirectionType.Horizontal) ? 90 : 0));
				// last records the furthest cell reached during updates, and lastAttacked stops a
				// block that fills consecutive cells from being hit twice in a row.
				int last = 0;
				Block lastAttacked = null;
				if (pa.direction == RocketBlock.DirectionType.Horizontal)
				{
					// The target x is 200 pixels past the right screen edge, converted into
					// BlockParent space, plus five block widths, so the move ends off screen.
					to.x = pa.page.BlockParent.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3((float)(Screen.width + 200), 0f, 0f))).x + Block.Size.x * 5f;
					// This shake loops without end until DOKill runs in OnComplete.
					item.transform.DOShakePosition(0.4f, new Vector3(0f, 0.25f, 0f), 2, 90f, false, true).SetEase(Ease.Linear).SetLoops(-1);
					ShortcutExtensions.DOLocalMoveX(item.transform, to.x, 1f * timeScale, false).SetEase(Ease.OutQuad).OnUpdate(delegate
					{
						while (position.col < 11)
						{
							// Cells are processed only once the sprite's local x has passed their
							// centre. With OutQuad easing, early updates may cover several cells
							// at once.
							if (Page.GetLocalPosition(position, 0f).x >= item.transform.localPosition.x)
							{
								break;
							}
							last = position.col;
							pa.page.AttackContainer(position, pa.useTime, 10, "rocket_h");
							Block block = pa.page.GetBlock(position);
							// A LinkBlock is resolved to its Link, so the linked block is the one
							// that gets checked and attacked.
							block = ((!(block is LinkBlock)) ? block : ((LinkBlock)block).Link);
							// Stardust is checked once before the attack (flag false) and once
							// after it (flag true), so a spread can happen on either side of the
							// hit.
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, false))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							if (block != null && lastAttacked != block && block.CanAttack(pa.useTime))
							{
								lastAttacked = block;
								block.OnAttacked(pa.page, pa.useTime, 10, "rocket_h", null);
								// Side attacks go to the cells above and below, and only where the
								// wall between the two cells lets them through.
								if (block.TopBlock.CanSpecialSideAttack())
								{
									if (pa.side1 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Up))
									{
										pa.page.SpecialSideAttack(position + Position.Up, pa.useTime);
									}
									if (pa.side2 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Down))
									{
										pa.page.SpecialSideAttack(position + Position.Down, pa.useTime);
									}
								}
							}
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, true))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							// The cursor moves forward even when nothing was attacked, so a cell
							// is never revisited by a later update.
							position.col++;
						}
					}).OnComplete(delegate
					{
						item.transform.DOKill(false);
						item.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
						// Attacks every column after last, up to 10. If no update crossed a cell,
						// last is still 0 and the sweep starts at column 1.
						for (position.col = last + 1; position.col < 11; position.col++)
						{
							pa.page.AttackContainer(position, pa.useTime, 10, "rocket_h");
							Block block = pa.page.GetBlock(position);
							block = ((!(block is LinkBlock)) ? block : ((LinkBlock)block).Link);
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, false))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							if (block != null && lastAttacked != block && block.CanAttack(pa.useTime))
							{
								lastAttacked = block;
								block.OnAttacked(pa.page, pa.useTime, 10, "rocket_h", null);
								if (block.TopBlock.CanSpecialSideAttack())
								{
									if (pa.side1 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Up))
									{
										pa.page.SpecialSideAttack(position + Position.Up, pa.useTime);
									}
									if (pa.side2 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Down))
									{
										pa.page.SpecialSideAttack(position + Position.Down, pa.useTime);
									}
								}
							}
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, true))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
						}
						// The sprite stays visible for one more second before going back to the
						// pool. SetTarget ties the delay to the transform, so a DOKill on it
						// cancels the release.
						DOVirtual.DelayedCall(1f, delegate
						{
							EffectPool.Instance.ReleaseItem(item);
						}, false).SetTarget(item.transform);
						// The callback runs at once, without waiting for the sprite to be
						// released.
						pa.cb();
					});
				}
				else
				{
					// Vertical flight repeats the horizontal logic on y: 200 pixels above the top
					// screen edge plus five block heights. Rows run 1 to 11, damage is 5, and side
					// attacks go left and right.
					to.y = pa.page.BlockParent.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3(0f, (float)(Screen.height + 200), 0f))).y + Block.Size.y * 5f;
					item.transform.DOShakePosition(0.4f, new Vector3(0.25f, 0f, 0f), 2, 90f, false, true).SetEase(Ease.Linear).SetLoops(-1);
					ShortcutExtensions.DOLocalMoveY(item.transform, to.y, 1f * timeScale, false).SetEase(Ease.OutQuad).OnUpdate(delegate
					{
						while (position.row < 12)
						{
							if (Page.GetLocalPosition(position, 0f).y >= item.transform.localPosition.y)
							{
								break;
							}
							last = position.row;
							pa.page.AttackContainer(position, pa.useTime, 5, "rocket_v");
							Block block2 = pa.page.GetBlock(position);
							block2 = ((!(block2 is LinkBlock)) ? block2 : ((LinkBlock)block2).Link);
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, false))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							if (block2 != null && lastAttacked != block2 && block2.CanAttack(pa.useTime))
							{
								lastAttacked = block2;
								block2.OnAttacked(pa.page, pa.useTime, 5, "rocket_v", null);
								if (block2.TopBlock.CanSpecialSideAttack())
								{
									if (pa.side1 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Left))
									{
										pa.page.SpecialSideAttack(position + Position.Left, pa.useTime);
									}
									if (pa.side2 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Right))
									{
										pa.page.SpecialSideAttack(position + Position.Right, pa.useTime);
									}
								}
							}
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, true))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							position.row++;
						}
					}).OnComplete(delegate
					{
						item.transform.DOKill(false);
						item.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
						for (position.row = last; position.row < 12; position.row++)
						{
							pa.page.AttackContainer(position, pa.useTime, 5, "rocket_v");
							Block block2 = pa.page.GetBlock(position);
							block2 = ((!(block2 is LinkBlock)) ? block2 : ((LinkBlock)block2).Link);
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, false))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
							if (block2 != null && lastAttacked != block2 && block2.CanAttack(pa.useTime))
							{
								lastAttacked = block2;
								block2.OnAttacked(pa.page, pa.useTime, 5, "rocket_v", null);
								if (block2.TopBlock.CanSpecialSideAttack())
								{
									if (pa.side1 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Left))
									{
										pa.page.SpecialSideAttack(position + Position.Left, pa.useTime);
									}
									if (pa.side2 && Wall.CanThrough(pa.page, pa.page, position, position + Position.Right))
									{
										pa.page.SpecialSideAttack(position + Position.Right, pa.useTime);
									}
								}
							}
							if (pa.stardust && pa.page.StardustManager.CanSpreadStardust(pa.page, position, true))
							{
								pa.page.StardustManager.Spread(pa.page, position);
							}
						}
						DOVirtual.DelayedCall(1f, delegate
						{
							EffectPool.Instance.ReleaseItem(item);
						}, false).SetTarget(item.transform);
						pa.cb();
					});
				}
			});
		};
		// A delay of exactly 0 runs the launch synchronously. Otherwise the delayed call is
		// targeted at the page transform, so killing the page's tweens also cancels the launch.
		if (pa.delay == 0f)
		{
			action();
		}
		else
		{
			DOVirtual.DelayedCall(pa.delay, action, false).SetTarget(pa.page.transform);
		}
	}

	/// <summary>
	/// A second call on a block that is already used does nothing.
	/// </summary>
	public override void Use(Page page, string with = null)
	{
		if (this.Used)
		{
			return;
		}
		base.Use(page, with);
		this.OnState(SpecialBlock.States.INACTIVATE);
		this.OnState(SpecialBlock.States.INJECTABLE);
		this.OffNormalAni();
		// The ready effect is placed at the block's position with z forced to 0.1.
		Vector3 localPosition = base.transform.localPosition;
		localPosition.z = 0.1f;
		RocketBlock.DirectionType direction = this.Direction;
		// The block's own container takes a 0-damage attack, and its neighbours are side-attacked,
		// on this frame, before any animation starts.
		page.AttackContainer(this.Position, Time.frameCount, 0, null);
		page.SpecialAllSideAttack(this.Position, Time.frameCount);
		Position p = this.Position;
		// The path is locked before the ready animation so the cells stay locked through the whole
		// charge-up and flight.
		RocketBlock.LockPath(page, p, direction);
		RocketBlock.ShowReadyAni(page.BlockParent, direction, localPosition, Vector3.one, delegate
		{
			Block.FireScoreEvent(page, this.Position, this.Score);
			// When used with the raygun, score is still fired but no rocket flies: the path is
			// unlocked and the block removed right away.
			if (SpecialBlock.IsRaygunRaygun(with))
			{
				RocketBlock.UnlockPath(page, p, direction);
				this.RemoveSelf(page, true, false, false, true);
				return;
			}
			// In the normal path the block is removed and the path unlocked only when Effect calls
			// back, that is after the sweep completes.
			RocketBlock.EffectParams effectParams = RocketBlock.EffectParams.Create(page, p, direction, delegate
			{
				this.RemoveSelf(page, true, false, false, true);
				RocketBlock.UnlockPath(page, p, direction);
			});
			// Whether stardust spreads is decided once, at the block's position, when the rocket
			// launches.
			effectParams.stardust = page.StardustManager.CanGet(page, p);
			effectParams.with = this;
			effectParams.side1 = true;
			effectParams.side2 = true;
			RocketBlock.Effect(effectParams);
		});
	}

	/// <summary>
	/// Spawns the pooled "fire_rocket" effect rotated for the direction, plays its ready animation,
	/// and runs callback on the first animation event.
	/// </summary>
	public static void ShowReadyAni(Transform parent, RocketBlock.DirectionType direction, Vector3 pos, Vector3 scale, UnityAction callback = null)
	{
		AnimationEventListener item = EffectPool.Instance.GetItem<AnimationEventListener>("fire_rocket", pos, parent);
		item.transform.DOKill(false);
		item.transform.localScale = scale;
		Util.ResetParticles(item);
		item.transform.localRotation = Quaternion.Euler(0f, 0f, (float)((direction != RocketBlock.DirectionType.Horizontal) ? 90 : 0));
		item.OnStarted(delegate
		{
			SoundManager.Instance.PlayEffect("item_ready_rocket", -1, null);
			item.GetComponent<Animator>().Play("ready_rocket");
			// The listener clears itself first, so a later animation event cannot run callback
			// again.
			item.SetListener(delegate(AnimationEvent ae)
			{
				item.ClearListener();
				if (callback != null)
				{
					callback();
				}
				// The ready effect goes back to the pool three seconds after the event, unless the
				// transform's tweens are killed first.
				DOVirtual.DelayedCall(3f, delegate
				{
					EffectPool.Instance.ReleaseItem(item);
				}, false).SetTarget(item.transform);
			});
		});
	}

	/// <summary>
	/// Shake animation while the raygun targets this block, stopped again when the raygun releases
	/// it.
	/// </summary>
	public void OnRaygunAttacked()
	{
		this.PlayRaycastAni("shake_rocket");
	}

	public void OnRaygunAttackReleased()
	{
		this.StopRaycastAni();
	}

	/// <summary>
	/// These ids are the same strings passed as the attack source in Effect.
	/// </summary>
	public const string ID_H = "rocket_h";

	public const string ID_V = "rocket_v";

	public RocketBlock.DirectionType Direction;

	private static CryptInt _score = new CryptInt(80);

	public enum DirectionType
	{
		Horizontal,
		Vertical
	}

	public struct EffectParams
	{
		/// <summary>
		/// Builds parameters with no delay, no side attacks and no stardust, using the
		/// "fire_rocket" pool id. useTime is -1, so Effect stamps the frame itself.
		/// </summary>
		public static RocketBlock.EffectParams Create(Page page, Position from, RocketBlock.DirectionType direction, UnityAction cb)
		{
			return new RocketBlock.EffectParams
			{
				page = page,
				from = from,
				direction = direction,
				cb = cb,
				delay = 0f,
				with = null,
				side1 = false,
				side2 = false,
				stardust = false,
				effectId = "fire_rocket",
				useTime = -1
			};
		}

		public Page page;

		public Position from;

		public RocketBlock.DirectionType direction;

		public UnityAction cb;

		public float delay;

		public Block with;

		public bool side1;

		public bool side2;

		public bool stardust;

		public string effectId;

		/// <summary>
		/// -1 means Effect should fill in Time.frameCount.
		/// </summary>
		public int useTime;
	}
}
