using UnityEngine;
using DG.Tweening;
using State = Block.States;

public class BlockDropper
{
	/// <summary>
	/// The page whose cells this dropper reads and fills. Clear sets it to null, so DropBlocks must
	/// not run after Clear.
	/// </summary>
	private Page _page;

	/// <summary>
	/// Incremented once for every bounce BounceBlock starts.
	/// </summary>
	private int _dropCount;

	/// <summary>
	/// Static, so every BlockDropper shares it. A cell is marked once a straight or side fill has
	/// claimed it during the current DropBlocks pass, and marked cells are skipped by the side
	/// passes. ResetChecker clears it at the end of the pass, so the marks never carry over between
	/// passes.
	/// </summary>
	private static bool[,] _checker = new bool[Page.COL_COUNT, Page.ROW_COUNT];

	private const float PortalFadeDuration = 0.1f;

	/// <summary>
	/// Scales bounce amplitude, portal fade and slide durations, and the portal finish delay. With
	/// the 0.9 used in time-attack levels, a 0.1 s portal slide takes 0.09 s.
	/// </summary>
	public float TimeScale;

	/// <summary>
	/// Speed gained per second while dropping. DropBlock multiplies it by _accel, and below half
	/// the cap also by 1.4.
	/// </summary>
	private const float DROP_ACCEL = 18.15f;
	/// <summary>
	/// Cap for straight drops. It is multiplied by _accel, so it is 23.65 in time-attack levels.
	/// </summary>
	private const float DROP_MAX_VELOCITY = 21.5f;
	private const float SIDE_DROP_MAX_VELOCITY = 16.125f; //수직 블럭드랍의 75%


	/// <summary>
	/// Multiplies both the acceleration and the speed caps in DropBlock: 1.1 in time-attack levels,
	/// otherwise 1.
	/// </summary>
	private float _accel;

	/// <summary>
	/// Scratch reference to the neighbouring block checked in DropBlock. It only means something
	/// within a single DropBlock call.
	/// </summary>
	private Block _dTmpBlock;

	public BlockDropper(Page page)
	{
		_page = page;
		TimeScale = Session.IsTimeAttackLevel() ? 0.9f : 1f;
		_accel = Session.IsTimeAttackLevel() ? 1.1f : 1f; //시간이 짧을 땐 blockdrop도 조금 더 빠르게 진행되도록 한다.
	}

	public void Clear()
	{
		_page = null;
	}

	/// <summary>
	/// Walks columns up to 10 and rows 1 to 11, the same range DropBlocks scans. The if only avoids
	/// writing cells that are already false.
	/// </summary>
	private void ResetChecker()
	{
		for (var i = Position.Create(); i.col < 11; i.col++)
		{
			for (i.row = 1; i.row < 12; i.row++)
			{
				if (_checker[i.col, i.row])
					_checker[i.col, i.row] = false;
			}
		}
	}

	/// <summary>
	/// Runs one drop pass. Blocks already in motion advance first. Then empty cells are refilled
	/// straight from their feed cell, then diagonally from beside it, first for down/left flows and
	/// then for up/right flows. Last, blocks that landed bounce, and the claim marks are cleared.
	/// Straight fills run before side fills and mark _checker, so a cell filled straight cannot
	/// also take a diagonal block in the same pass.
	/// </summary>
	public void DropBlocks()
	{
		var p = Position.Create();
		for (; p.col < 11; p.col++)
		{
			for (p.row = 1; p.row < 12; p.row++)
				DropBlock(p);
		}

		////////DropBlocksDL
		for (p.col = 1; p.col < 11; p.col++)
		{
			for (p.row = 1; p.row < 12; p.row++)
				DropBlocksDL(p);
		}

		for (p.col = 1; p.col < 11; p.col++)
		{
			for (p.row = 1; p.row < 12; p.row++)
				DropBlocksDLSide(p);
		}

		////////DropBlocksUR
		for (p.col = 10; p.col >= 1; p.col--)
		{
			for (p.row = 11; p.row >= 1; p.row--)
				DropBlocksUR(p);
		}

		for (p.col = 10; p.col >= 1; p.col--)
		{
			for (p.row = 11; p.row >= 1; p.row--)
				DropBlocksURSide(p);
		}

		for (p.col = 1; p.col < 11; p.col++)
		{
			for (p.row = 1; p.row < 12; p.row++)
			{
				// Only blocks that arrived this pass qualify. DropBlock sets Dropped on arrival
				// except at portal entrances, and clears Dropping through ResetDropInfo.
				var block = _page.GetBlock(p);
				if (block != null && !block.IsOnState(State.Dropping) && block.IsOnState(State.Dropped))
					BounceBlock(block);
			}
		}

		ResetChecker();
	}

	/// <summary>
	/// A block may leave its cell only if it exists, reports CanDrop, and its container is not
	/// locked empty. DropBlockTo locks a just-vacated container for a few hundredths of a second.
	/// </summary>
	private bool CanDrop(Page blockPage, Block b)
	{
		if (b == null || !b.CanDrop())
			return false;

		var containter = blockPage.GetContainer(b.Position);
		return !containter.IsLockedEmpty();
	}

	/// <summary>
	/// Walks from the feed cell p against the flow, following portal exits on the same page, across
	/// empty cells until something decides. It returns true for a cell with no container, for the
	/// wall cases below, or for a first block that is drop-fixed. It returns false off the board,
	/// at a locked container, at a portal to another page, or at a movable block. So a side fill is
	/// allowed only when the straight supply is stopped.
	/// </summary>
	private bool CanSideDrop(Page page, Position p)
	{
		var original = p;
		while (true)
		{
			if (!Page.IsInBoard(p))
				return false;
			var c = page.GetContainer(p);
			if (c == null)
				return true;
			if (c.IsLockedEmpty())
				return false;
			if (c.PortalOut && c.LinkPageIdx != page.PageIdx)
				return false;

			// For downward-flowing cells (row < 0), a bottom wall on this cell ends the search
			// with true. For upward flow, the bottom wall of the next cell along the flow is
			// checked instead. The left wall is tested the same way for horizontal flows.
			var flow = c.GetFlow();
			if (flow.row < 0 && c.HasWall(false) && c.Wall.Bottom)
				return true;
			if (flow.row > 0)
			{
				var c2 = page.GetContainer(p + c.GetFlow());
				if (c2 != null && c2.HasWall(false) && c2.Wall.Bottom)
					return true;
			}
			else
			{
				if (flow.col < 0 && c.HasWall(false) && c.Wall.Left)
					return true;
				if (flow.col > 0)
				{
					var c3 = page.GetContainer(p + c.GetFlow());
					if (c3 != null && c3.HasWall(false) && c3.Wall.Left)
						return true;
				}
			}

			var b = page.GetBlock(p);
			if (b == null)
			{
				// An empty cell passes the question to its own feed cell. If that feed cell is the
				// previous cell, the two cells feed each other, and the loop would never end.
				var nextP = c.PortalOut ? c.Link : p + c.GetInverseFlow();
				if (nextP == original) //포탈에 의해서 오고갈때 이쪽에 해당된다고 생각할 수 있는데 포탈은 이거 하지 말자. 단방향 포탈 같이 그냥 둘다 들어가버리는 상황이 생길수가 있다.
					return false;
				original = p;
				p = nextP;
				continue;
			}

			if (!b.IsBoardBlock())
				return false;
			// A block that is not drop-fixed gives false whether or not it can drop. The only
			// block that gives true is a drop-fixed one.
			if (!b.IsDropFixed() && !b.CanDrop())
				return false;

			return b.IsDropFixed();
		}
	}

	/// <summary>
	/// Counts the consecutive droppable blocks stacked behind from, stepping against the flow,
	/// whose containers share the flow of to's container. For example, three droppable blocks
	/// followed by an empty cell give 3. It returns 0 if to has no container or is locked, or if
	/// the chain reaches a locked container. The side fills use the counts to take the block from
	/// the taller stack.
	/// </summary>
	private int GetCost(Page page, Position from, Position to)
	{
		var c = page.GetContainer(to);
		if (c == null || c.IsLockedEmpty())
			return 0;
		var flow = c.GetFlow();
		var r = 0;
		Position originalPos = from;
		while (true)
		{
			if (!Page.IsInBoard(from))
				break;
			c = page.GetContainer(from);

			// The count stops at a missing container, a portal entrance, a portal exit to another
			// page, or a cell whose flow differs from to's.
			if (c == null || c.PortalIn || (c.PortalOut && page.PageIdx != c.LinkPageIdx || c.GetFlow() != flow))
				break;
			if (c.IsLockedEmpty())
				return 0;

			var b = page.GetBlock(from);
			if (b == null || !b.IsBoardBlock() || b.IsDropFixed() || !b.CanDrop())
				break;

			var nextP = c.PortalOut ? c.Link : from + c.GetInverseFlow();
			// The same mutual-feed guard as in CanSideDrop. It keeps the count gathered so far
			// instead of looping.
			if (nextP == originalPos)
				return r;
			originalPos = from;
			from = nextP;
			r++;
		}

		return r;
	}


	//거꾸로 타고올라가면서 드랍시킨다. 가장 하단 부터 하나씩 본다
	private bool DropBlocksDL(Position p) //dl아 dr를 고치는 코드는 동시에 ur까지 고쳐야한다.
	{
		if (!_page.IsEmpty(p))
			return false;

		BlockContainer cont = _page.GetContainer(p);
		var blockPage = _page.Pages[cont.LinkPageIdx];
		Position tP;
		var sameWorld = false;
		if (Page.IsInBoard(cont.Link))
		{
			tP = cont.Link;
			sameWorld = !_page.ContinuousPage;
		}
		else
			tP = p + cont.GetInverseFlow(); //플로가 left인 컨테이너 일 때 오른쪽->왼쪽으로

		var b = blockPage.GetBlock(tP);
		if (CanDrop(blockPage, b))
		{
			if (sameWorld || Wall.CanThrough(blockPage, _page, tP, p))
			{
				_checker[p.col, p.row] = true;
				// Down-flowing containers receive a downward move and every other container a
				// leftward one. Up and right are handled by DropBlocksUR.
				DropBlockTo(b, p, cont.FlowDown ? Position.Down : Position.Left, sameWorld, cont.LinkPageIdx);
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Fills an empty, unclaimed down- or left-flowing cell diagonally when CanSideDrop says its
	/// straight feed cell cannot supply it. The donor sits one cell to either side of the feed cell
	/// across the flow. The cell is claimed before any test that can still fail, so a failed
	/// attempt is not retried in the up/right side pass of the same DropBlocks call.
	/// </summary>
	private bool DropBlocksDLSide(Position p)
	{
		if (!_page.IsEmpty(p) || _checker[p.col, p.row])
			return false;
		BlockContainer cont = _page.GetContainer(p);
		var blockPage = _page.Pages[cont.LinkPageIdx];
		Position tP; //target position
		var sameWorld = false;
		if (Page.IsInBoard(cont.Link))
		{
			if (!_page.ContinuousPage)
				return false;
			tP = cont.Link;
			sameWorld = true;
		}
		else
			tP = p + cont.GetInverseFlow(); //플로가 left인 컨테이너 일 때 오른쪽->왼쪽으로

		if (cont.FlowDown && (sameWorld || CanSideDrop(blockPage, tP)))
		{
			_checker[p.col, p.row] = true;
			// On the same page, the feed cell is tried first by recursion. If the feed cell takes
			// a diagonal block, this cell waits for a later pass, so a column refills from the
			// feed end. The claim made just above stops the recursion from coming back here.
			// CanSideDrop is checked again because the recursion may have changed the feed cell.
			if (!sameWorld && blockPage == _page)
			{
				if (DropBlocksDLSide(cont.Position + cont.GetInverseFlow()))
					return false;
				if (!CanSideDrop(blockPage, tP))
					return false;
			}

			var res = GetCost(blockPage, tP + new Position(1, 0), p);
			var res2 = GetCost(blockPage, tP + new Position(-1, 0), p);
			if (res == 0 && res2 == 0)
				return false;
			// The side with the taller stack donates, and ties go to -1. For example, res 3 and
			// res2 1 take column tP.col+1, while 2 and 2 take tP.col-1.
			var dir = res > res2 ? 1 : -1;
			tP.col = tP.col + dir;

			if (!Wall.CanThrough(blockPage, _page, tP, p))
			{
				// If a wall blocks the chosen donor, the mirror cell on the other side of the feed
				// cell is tried. That cell may hold no block, and then CanDrop fails.
				if (Wall.CanThrough(blockPage, _page, new Position(tP.col - dir * 2, tP.row), p))
					tP = new Position(tP.col - dir * 2, tP.row);
				else
					return false;
			}

			var b = blockPage.GetBlock(tP);
			if (CanDrop(blockPage, b))
			{
				DropBlockTo(b, p, Position.Down, false, cont.LinkPageIdx);
				return true;
			}
		}
		else if (cont.FlowLeft)
		{
			if (sameWorld || CanSideDrop(blockPage, tP))
			{
				_checker[p.col, p.row] = true;
				if (!sameWorld && blockPage == _page)
				{
					if (DropBlocksDLSide(cont.Position + cont.GetInverseFlow()))
						return false;
					if (!CanSideDrop(blockPage, tP))
						return false;
				}

				// The same choice for left flow, taken across rows instead of columns.
				var res = GetCost(blockPage, tP + new Position(0, 1), p);
				var res2 = GetCost(blockPage, tP + new Position(0, -1), p);
				if (res == 0 && res2 == 0)
					return false;
				var dir = res > res2 ? 1 : -1;
				tP.row = tP.row + dir;

				if (!Wall.CanThrough(blockPage, _page, tP, p))
				{
					if (Wall.CanThrough(blockPage, _page, new Position(tP.col, tP.row - dir * 2), p))
						tP = new Position(tP.col, tP.row - dir * 2);
					else
						return false;
				}

				var b = blockPage.GetBlock(tP);
				if (CanDrop(blockPage, b))
				{
					DropBlockTo(b, p, Position.Left, false, cont.LinkPageIdx);
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Mirror of DropBlocksDLSide for up- and right-flowing cells. It uses the same claiming,
	/// recursion, cost comparison and wall fallback, and moves the chosen block Up or Right.
	/// </summary>
	private bool DropBlocksURSide(Position p)
	{
		if (!_page.IsEmpty(p) || _checker[p.col, p.row])
			return false;
		BlockContainer cont = _page.GetContainer(p);
		var blockPage = _page.Pages[cont.LinkPageIdx];
		Position tP; //target position
		var sameWorld = false;
		if (Page.IsInBoard(cont.Link))
		{
			if (!_page.ContinuousPage)
				return false;
			tP = cont.Link;
			sameWorld = true;
		}
		else
			tP = p + cont.GetInverseFlow(); //플로가 left인 컨테이너 일 때 오른쪽->왼쪽으로

		if (cont.FlowUp && (sameWorld || CanSideDrop(blockPage, tP)))
		{
			_checker[p.col, p.row] = true;
			if (!sameWorld && blockPage == _page)
			{
				if (DropBlocksURSide(cont.Position + cont.GetInverseFlow()))
					return false;
				if (!CanSideDrop(blockPage, tP))
					return false;
			}

			var res = GetCost(blockPage, tP + new Position(1, 0), p);
			var res2 = GetCost(blockPage, tP + new Position(-1, 0), p);


			if (res == 0 && res2 == 0)
				return false;

			var dir = res > res2 ? 1 : -1;
			tP.col = tP.col + dir;

			if (!Wall.CanThrough(blockPage, _page, tP, p))
			{
				if (Wall.CanThrough(blockPage, _page, new Position(tP.col - dir * 2, tP.row), p))
					tP = new Position(tP.col - dir * 2, tP.row);
				else
					return false;
			}

			var b = blockPage.GetBlock(tP);
			if (CanDrop(blockPage, b))
			{
				DropBlockTo(b, p, Position.Up, false, cont.LinkPageIdx);
				return true;
			}
		}
		else if (cont.FlowRight)
		{
			if (sameWorld || CanSideDrop(blockPage, tP))
			{
				_checker[p.col, p.row] = true;
				if (!sameWorld && blockPage == _page)
				{
					if (DropBlocksURSide(cont.Position + cont.GetInverseFlow()))
						return false;
					if (!CanSideDrop(blockPage, tP))
						return false;
				}

				var res = GetCost(blockPage, tP + new Position(0, 1), p);
				var res2 = GetCost(blockPage, tP + new Position(0, -1), p);
				if (res == 0 && res2 == 0)
					return false;

				var dir = res > res2 ? 1 : -1;
				tP.row = tP.row + dir;

				if (!Wall.CanThrough(blockPage, _page, tP, p))
				{
					if (Wall.CanThrough(blockPage, _page, new Position(tP.col, tP.row - dir * 2), p))
						tP = new Position(tP.col, tP.row - dir * 2);
					else
						return false;
				}

				var b = blockPage.GetBlock(tP);
				if (CanDrop(blockPage, b))
				{
					DropBlockTo(b, p, Position.Right, false, cont.LinkPageIdx);
					return true;
				}
			}
		}

		return false;
	}

	//거꾸로 타고올라가면서 드랍시킨다. 가장 하단 부터 하나씩 본다
	private bool DropBlocksUR(Position p) //dl아 dr를 고치는 코드는 동시에 ur까지 고쳐야한다.
	{
		if (!_page.IsEmpty(p))
			return false;

		BlockContainer cont = _page.GetContainer(p);
		var blockPage = _page.Pages[cont.LinkPageIdx];
		Position tP;
		var sameWorld = false;
		if (Page.IsInBoard(cont.Link))
		{
			tP = cont.Link;
			sameWorld = !_page.ContinuousPage;
		}
		else
			tP = p + cont.GetInverseFlow(); //플로가 left인 컨테이너 일 때 오른쪽->왼쪽으로

		var b = blockPage.GetBlock(tP);
		if (CanDrop(blockPage, b))
		{
			if (sameWorld || Wall.CanThrough(blockPage, _page, tP, p))
			{
				_checker[p.col, p.row] = true;
				DropBlockTo(b, p, cont.FlowUp ? Position.Up : Position.Right, sameWorld, cont.LinkPageIdx);
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Turns a landing into a bounce. A landing on both axes at once, a diagonal move, gets no
	/// tween: velocity is zeroed at once. Any other landing gets a recoil back toward the start
	/// point.
	/// </summary>
	private void BounceBlock(Block b)
	{
		b.OffState(State.Dropped);
		b.OffState(State.Shaking);
		_dropCount++;
		b.OnState(State.Shaking);
		b.OnBounce();

		if (b.StartPoint.x != b.DropPoint.x && b.StartPoint.y != b.DropPoint.y)
		{
			b.Velocity = 0f;
			b.OffState(State.Shaking);
			if (b as Carrot != null)
				((Carrot)b).CheckExit(_page); //드랍한 하자마자 거래소에 넣어버림
		}
		else
		{
			// multiply is Velocity/25 clamped to 0.5–1. At velocity 21.5 it is 0.86, giving count
			// = RoundToInt(1.72) = 2 and a first offset of 0.86·0.12 ≈ 0.103 units over 0.129 s
			// each way. The second swing uses 0.041 units over about 0.039 s. At velocity 10 or
			// less there is a single swing.
			var multiply = Mathf.Max(Mathf.Min(b.Velocity / 25.0f, 1), 0.5f);
			var count = Mathf.RoundToInt(multiply * 2);
			var value = multiply * 0.12f * TimeScale;
			var duration = 0.15f;

			Sequence seq = DOTween.Sequence();

			if (b.StartPoint.x != b.DropPoint.x)
			{
				var dir = b.StartPoint.x > b.DropPoint.x ? 1 : -1;
				for (int i = 0; i < count; i++)
				{
					// Every tween is built before the sequence plays. Each swing therefore starts
					// from and returns to the position the block has now.
					seq.Append(b.transform.DOLocalMoveX(b.transform.localPosition.x + (value * dir), multiply * duration, false));
					seq.Append(b.transform.DOLocalMoveX(b.transform.localPosition.x, multiply * duration, false));
					value *= 0.4f;
					multiply *= 0.3f;
				}
			}
			else if (b.StartPoint.y != b.DropPoint.y)
			{
				var dir = b.StartPoint.y > b.DropPoint.y ? 1 : -1;
				for (int i = 0; i < count; i++)
				{
					seq.Append(b.transform.DOLocalMoveY(b.transform.localPosition.y + (value * dir), multiply * duration, false));
					seq.Append(b.transform.DOLocalMoveY(b.transform.localPosition.y, multiply * duration, false));
					value *= 0.4f;
					multiply *= 0.3f;
				}
			}

			// Keeps the block's relative position in step with the transform while the tween runs.
			// OnComplete drops the stored reference, so ClearDropBounceTween has nothing left to
			// clear.
			seq.OnUpdate(() => { b.SetRelativePosition(b.transform.localPosition); });
			seq.OnComplete(() => { b.DropBounceTween = null; }).SetTarget(b.transform);
			// Velocity is cleared, Shaking is turned off and a Carrot is checked straight away,
			// without waiting for the bounce to end.
			b.Velocity = 0f;
			b.OffState(State.Shaking);
			if (b as Carrot != null)
				((Carrot)b).CheckExit(_page); //드랍한 하자마자 거래소에 넣어버림
			b.DropBounceTween = seq;
			seq.Play();
		}
	}

	/// <summary>
	/// Animates a block through a portal. It fades the sprites out, shrinks the block to 0.8 and
	/// slides it a fifth of a cell along flow, then places it half a cell back from its drop point
	/// along the destination container's inverse flow and starts the drop again from there. With
	/// ignoreIn, only the exit appears: alpha drops to 0 at once, the block starts at scale 0.8,
	/// and finish fades it back in immediately.
	/// </summary>
	private void UsePortal(Position flow, Block b, Position to, bool ignoreIn = false)
	{
		Renderer[] renderers = b.GetComponentsInChildren<Renderer>();

		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i] is SpriteRenderer)
			{
				var sr = (SpriteRenderer)renderers[i];

				if (ignoreIn)
					sr.color = new Color(sr.color.r, sr.color.g, sr.color.b, 0f);
				else
					sr.DOFade(0f, 0.05f * TimeScale).SetDelay(0.05f * TimeScale);
			}
		}

		var container = _page.GetContainer(to);
		var iflow = container.GetInverseFlow();

		// The drop point is saved first, because ResetDropInfo wipes it.
		var dp = b.DropPoint;
		b.ResetDropInfo(true);
		// NoDrop keeps DropBlock from moving the block during the slide. The flags are lifted when
		// the slide completes, or at once with ignoreIn.
		b.OnState(State.NoDrop | State.InPortal);

		TweenCallback finish = () =>
		{
			b.transform.DOScale(Vector3.one, PortalFadeDuration * TimeScale);
			for (int i = 0; i < renderers.Length; i++)
			{
				if (renderers[i] is SpriteRenderer)
				{
					var sr = (SpriteRenderer)renderers[i];
					sr.DOFade(1, 0.05f * TimeScale);
				}
			}
		};

		if (ignoreIn)
		{
			b.OffState(State.NoDrop | State.InPortal);
			b.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
			finish();
		}
		else
		{
			b.transform.DOScale(new Vector3(0.8f, 0.8f, 1f), 0.05f).SetDelay(0.05f);
			b.transform
				.DOLocalMove(b.transform.localPosition + new Vector3(flow.col * Block.Size.x * 0.2f, flow.row * Block.Size.y * 0.2f, 0f), PortalFadeDuration * TimeScale)
				.OnComplete(() =>
				{
					b.OffState(State.NoDrop | State.InPortal);
					b.SetPositionWithRelative(new Vector3(dp.x + Block.Size.x * iflow.col * 0.5f, dp.y + Block.Size.y * iflow.row * 0.5f, b.transform.localPosition.z));

					// If another drop was set on the block during the slide, that drop is kept.
					// Otherwise a new drop is set from the exit position to the saved point.
					if (!b.IsOnState(State.Dropping))
					{
						b.ClearDropBounceTween();
						b.SetDropInfo(b.transform.localPosition, dp);
					}
				})
				.OnUpdate(() => { b.SetRelativePosition(b.transform.localPosition); });

			// Fades the block back in 0.2 s (scaled) after the entry started. The call is bound to
			// the page transform.
			DOVirtual.DelayedCall(0.2f * TimeScale, finish).SetTarget(_page.transform);
		}
	}

	/// <summary>
	/// Moves block from into cell to of this page. linkPageIdx selects the page the block leaves,
	/// and -1 means this page; destPage is that source page. In SubMode the block snaps into place
	/// with no animation. Otherwise it gets drop info for DropBlock to animate. usePortal routes
	/// the move through UsePortal.
	/// </summary>
	public void DropBlockTo(Block from, Position to, Position next, bool usePortal, int linkPageIdx = -1)
	{
		if (linkPageIdx == -1)
			linkPageIdx = _page.PageIdx;
		Page destPage = _page.Pages[linkPageIdx];
		BlockContainer fromC;
		if (destPage != _page)
		{
			fromC = destPage.GetContainer(from.Position);;
			// Converts the block's position into this page's space before it is re-parented, so it
			// does not jump.
			from.SetPositionWithRelative(destPage.GetLocalPosition(from)); //이전 페이지에서의 좌표를 구함
			destPage.SetBlock(from.Position, null);
			_page.SetBlock(to, from);
			from.ClearDropBounceTween();

			if (_page.SubMode)
			{
				from.transform.SetParent(_page.BlockParent);
				from.SetPositionWithRelative(Page.GetLocalPosition(to, from.FixedZ));
				from.ResetDropInfo(true);
				from.State = State.Empty;
			}
			else
			{
				from.transform.SetParent(_page.BlockParent);
				// The start point is one cell back from from.Position against its container's
				// flow, so the block slides in across the page edge.
				var sp = Page.GetLocalPosition(from.Position + _page.GetContainer(from.Position).GetFlow() * -1, 0f); //넘어오기 전 블럭위치
				from.SetPositionWithRelative(sp);
				from.SetDropInfo(sp, Page.GetLocalPosition(to, 0f));
				if (usePortal)
				{
					from.Velocity = 0f;
					UsePortal(fromC.GetFlow(), from, to, true);
				}
			}
		}
		else
		{
			fromC = destPage.GetContainer(from.Position);;
			var toC = destPage.GetContainer(to);

			var changeDir = false;

			// A change of flow direction trims the speed by a quarter. The vacated container is
			// also held locked for 0.04 s, so the turn looks smoother.
			if (fromC.GetFlow() != toC.GetFlow())
			{
				changeDir = true; //화살표 방향이 바뀔때는 좀 부드럽게 좌표이동을 시켜주도록 한다
				from.Velocity *= 0.75f;
				fromC.LockEmpty();
				DOVirtual.DelayedCall(0.04f, () => { fromC.UnlockEmpty(); }, false).SetTarget(_page.transform);
			}

			var fp = from.Position; //from position
			destPage.SetBlock(from.Position, null);
			_page.SetBlock(to, from);
			from.ClearDropBounceTween();

			if (_page.SubMode)
			{
				from.SetPositionWithRelative(Page.GetLocalPosition(to, from.FixedZ));
				from.ResetDropInfo(true);
				from.State = State.Empty;
			}
			else
			{
				Vector2 originalDir = from.MoveDirection;
				from.SetDropInfo(Page.GetLocalPosition(fp, 0f), Page.GetLocalPosition(to, 0f));

				if (!changeDir)
				{
					if (originalDir.x == 0 || originalDir.y == 0)
					{
						// A block switching from a straight move to a diagonal one keeps only a
						// tenth of its speed, because of the 0.1 factor. For example, 20 becomes
						// 2.
						if (from.MoveDirection.x != 0 && from.MoveDirection.y != 0)
						{
							changeDir = true;
							from.Velocity *= PortalFadeDuration;
						}
					}
				}

				// Every vacated container is locked for 16 ms. While locked, CanDrop refuses
				// blocks in it and the side searches stop there.
				fromC.LockEmpty();
				DOVirtual.DelayedCall(0.016f, () => { fromC.UnlockEmpty(); }, false).SetTarget(_page.transform);

				if (usePortal)
				{
					// The block is put back at its old cell with zero velocity before the portal
					// animation takes over.
					from.SetPositionWithRelative(Page.GetLocalPosition(fp, from.FixedZ));
					from.Velocity = 0f;
					UsePortal(fromC.GetFlow(), from, to);
				}
			}
		}
	}

	/// <summary>
	/// Advances one dropping block by a frame. NoDrop blocks, such as those in a portal slide, are
	/// skipped.
	/// </summary>
	private void DropBlock(Position p)
	{
		var block = _page.GetBlock(p);

		if (block == null || !block.IsOnState(State.Dropping) || block.IsOnState(State.NoDrop))
			return;

		if (_page.SubMode)
		{
			block.SetPositionWithRelative(block.DropPoint);
			block.ResetDropInfo(true);
			block.State = State.Empty;
			return;
		}

		Vector3 tran = block.transform.localPosition;

		// Holds the speed from before this frame's acceleration. It is restored whenever the block
		// is held back behind the block ahead, so a queued block does not keep gaining speed.
		var velocityForDeg = block.Velocity; //대각선일 경우의 속도는 더 느림으로 대각선의 속도가 아닌 length 위치계산을 하기 때문
		if (block.MoveDirection.x != 0 && block.MoveDirection.y != 0)
		{
			// At deltaTime 1/60 and _accel 1, a straight drop gains 0.42 per frame below 10.75 and
			// 0.30 above, capped at 21.5. Diagonal drops gain 0.8 of that, capped at 16.125.
			if (block.Velocity < SIDE_DROP_MAX_VELOCITY * 0.5f * _accel)
				block.Velocity += DROP_ACCEL * Time.deltaTime * 0.8f * _accel * 1.4f;
			else
				block.Velocity += DROP_ACCEL * Time.deltaTime * 0.8f * _accel;
			if (block.Velocity > SIDE_DROP_MAX_VELOCITY * _accel)
				block.Velocity = SIDE_DROP_MAX_VELOCITY * _accel;
		}
		else
		{
			if (block.Velocity < DROP_MAX_VELOCITY * 0.5f * _accel)
				block.Velocity += DROP_ACCEL * Time.deltaTime * _accel * 1.4f;
			else
				block.Velocity += DROP_ACCEL * Time.deltaTime * _accel;
			if (block.Velocity > DROP_MAX_VELOCITY * _accel)
				block.Velocity = DROP_MAX_VELOCITY * _accel;
		}

		float velocityW = block.Velocity * Time.deltaTime;
		bool flag = false;
		// Arrival is detected when either moving axis reaches or passes the drop point.
		if (block.MoveDirection.x == 1f)
		{
			tran.x += velocityW;
			if (tran.x >= block.DropPoint.x)
				flag = true;
		}
		else if (block.MoveDirection.x == -1f)
		{
			tran.x -= velocityW;
			if (tran.x <= block.DropPoint.x)
				flag = true;
		}

		if (block.MoveDirection.y == 1f)
		{
			tran.y += velocityW;
			if (tran.y >= block.DropPoint.y)
				flag = true;
		}
		else if (block.MoveDirection.y == -1f)
		{
			tran.y -= velocityW;
			if (tran.y <= block.DropPoint.y)
				flag = true;
		}

		if (flag)
		{
			// Snaps the block exactly to the target so overshoot never remains. Dropped, which
			// triggers the bounce, is withheld at portal entrances.
			block.SetPositionWithRelative(block.DropPoint);
			block.ResetDropInfo(false);
			block.OnState(State.Empty);
			var cntr = _page.GetContainer(block.Position);

			if (!cntr.PortalIn)
				block.OnState(State.Dropped);
			_page.HintExists = false;
			/*힌트 드랍 시 바뀌면 다시 초기화*/
		}
		else
		{
			// A block may not close in on a block ahead moving the same way. Diagonal movers keep
			// at least 0.7 cell on both axes, and straight movers keep one full cell.
			if (block.MoveDirection.y == -1 && block.Position.row > 1 && block.MoveDirection.x == -1 && block.Position.col > 1)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col - 1, block.Position.row - 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y < _dTmpBlock.transform.localPosition.y + Block.Size.y * 0.7f || tran.x < _dTmpBlock.transform.localPosition.x + Block.Size.x * 0.7f)
					{
						tran.x = _dTmpBlock.transform.localPosition.x + Block.Size.x * 0.7f;
						tran.y = _dTmpBlock.transform.localPosition.y + Block.Size.y * 0.7f;
						block.Velocity = velocityForDeg;
					}
				}
			}

			if (block.MoveDirection.y == -1 && block.Position.row > 1 && block.MoveDirection.x == 1 && block.Position.col < 11)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col + 1, block.Position.row - 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y < _dTmpBlock.transform.localPosition.y + Block.Size.y * 0.7f || tran.x > _dTmpBlock.transform.localPosition.x - Block.Size.x * 0.7f)
					{
						tran.x = _dTmpBlock.transform.localPosition.x - Block.Size.x * 0.7f;
						tran.y = _dTmpBlock.transform.localPosition.y + Block.Size.y * 0.7f;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.y == 1 && block.Position.row < 11 && block.MoveDirection.x == -1 && block.Position.col > 1)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col - 1, block.Position.row + 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y > _dTmpBlock.transform.localPosition.y - Block.Size.y * 0.7f || tran.x < _dTmpBlock.transform.localPosition.x + Block.Size.x * 0.7f)
					{
						tran.x = _dTmpBlock.transform.localPosition.x + Block.Size.x * 0.7f;
						tran.y = _dTmpBlock.transform.localPosition.y - Block.Size.y * 0.7f;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.y == 1 && block.Position.row < 11 && block.MoveDirection.x == 1 && block.Position.col < 11)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col + 1, block.Position.row + 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y > _dTmpBlock.transform.localPosition.y - Block.Size.y * 0.7f || tran.x > _dTmpBlock.transform.localPosition.x - Block.Size.x * 0.7f)
					{
						tran.x = _dTmpBlock.transform.localPosition.x - Block.Size.x * 0.7f;
						tran.y = _dTmpBlock.transform.localPosition.y - Block.Size.y * 0.7f;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.y == -1 && block.Position.row > 1)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col, block.Position.row - 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y < _dTmpBlock.transform.localPosition.y + Block.Size.y)
					{
						tran.y = _dTmpBlock.transform.localPosition.y + Block.Size.y;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.y == 1 && block.Position.row < 11)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col, block.Position.row + 1);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.y > _dTmpBlock.transform.localPosition.y - Block.Size.y)
					{
						tran.y = _dTmpBlock.transform.localPosition.y - Block.Size.y;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.x == -1 && block.Position.col > 1)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col - 1, block.Position.row);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.x < _dTmpBlock.transform.localPosition.x + Block.Size.x)
					{
						tran.x = _dTmpBlock.transform.localPosition.x + Block.Size.x;
						block.Velocity = velocityForDeg;
					}
				}
			}
			else if (block.MoveDirection.x == 1 && block.Position.col < 10)
			{
				_dTmpBlock = _page.GetBlock(block.Position.col + 1, block.Position.row);
				if (_dTmpBlock != null && _dTmpBlock.MoveDirection == block.MoveDirection)
				{
					if (tran.x > _dTmpBlock.transform.localPosition.x - Block.Size.x)
					{
						tran.x = _dTmpBlock.transform.localPosition.x - Block.Size.x;
						block.Velocity = velocityForDeg;
					}
				}
			}

			block.SetPositionWithRelative(tran);

			// Once the block has travelled more than 0.8 cell from the cell of its From block, the
			// block is put into Empty and its From link is cleared.
			if (!block.IsOnState(State.Empty))
				if (block.From != null)
				{
					Vector3 sp = Page.GetLocalPosition(block.From.Position, 0f);
					if (block.MoveDirection.y == -1 && sp.y - tran.y > Block.Size.y * 0.8f)
					{
						block.OnState(State.Empty);
						block.From = null;
					}
					else if (block.MoveDirection.y == 1 && tran.y - sp.y > Block.Size.y * 0.8f)
					{
						block.OnState(State.Empty);
						block.From = null;
					}
					else if (block.MoveDirection.x == -1 && sp.x - tran.x > Block.Size.y * 0.8f)
					{
						block.OnState(State.Empty);
						block.From = null;
					}
					else if (block.MoveDirection.x == 1 && tran.x - sp.x > Block.Size.y * 0.8f)
					{
						block.OnState(State.Empty);
						block.From = null;
					}
				}
		}
	}
}
