/*
 * Finds match-3 groups on the board and classifies them as lines, T shapes, 2x2 squares or
 * five-in-a-row, filling pooled MatchInfo objects. A shared static flag grid records, per cell,
 * whether its horizontal or vertical line has already been consumed. PrepareMatchFlags resets that
 * grid before a round, and ChangeMatchFlags keeps it aligned with swapped blocks. Each CheckMatch
 * call then marks every cell it reports as fully consumed, so later calls in the same round skip
 * those cells. All state is static, so calls share the one grid, pool and scratch lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Linq;   

public class BlockMatcher
{
	/// <summary>
	/// Bit set on a cell once its row line is consumed; FLAG_V does the same for its column, and a
	/// cell with both is skipped entirely.
	/// </summary>
	private const int FLAG_H = 1;
	private const int FLAG_V = 2;
	private const int FLAG_ALL = FLAG_H | FLAG_V;	

	//매치됐는지 확인용
	private static int[,] _matchFlags = new int[11, 12];
	/// <summary>
	/// Reuse pool of MatchInfo objects, seeded with 30 by the static constructor.
	/// </summary>
	private static List<MatchInfo> _matchInfoPool = new List<MatchInfo>();
	/// <summary>
	/// Each entry is one 2x2 quadrant around a cell: the three neighbours that, with the cell
	/// itself, form a square.
	/// </summary>
	private static Position[][] SQURE_POSITION = new Position[][] {
		//새(사각형을 만드는) 블럭을 스왑한 경우 (네방향 가능)
		new Position[] { Position.Up, Position.UpRight, Position.Right },
		new Position[] { Position.Right, Position.DownRight, Position.Down },
		new Position[] { Position.Down, Position.DownLeft, Position.Left },
		new Position[] { Position.Left, Position.UpLeft, Position.Up}
	};
	private static List<Position> _CheckMatchSquarePositions = new List<Position>();

	private static IMatchableBlock _canMatchBlock1;
	private static IMatchableBlock _canMatchBlock2;
	private static Position[] _near = new Position[]{Position.Down, Position.Up, Position.Right, Position.Left};
	private const float MatchWaitTime = 0.2f;

	static BlockMatcher()
	{
		// Every cell starts as fully consumed, so nothing matches until PrepareMatchFlags clears
		// the grid.
		for (int i = 0; i < 30; i++)
		{
			_matchInfoPool.Add(new MatchInfo());
		}
		for (int i = 0; i < _matchFlags.GetLength(0); i++)
		{
			for (int j = 0; j < _matchFlags.GetLength(1); j ++)
			{
				_matchFlags[i, j] = FLAG_ALL; //무시 플래그
			}
		}
	}

	private static bool IsFlagOnH(int flag) {
		return (flag & FLAG_H) == FLAG_H;
	}

	private static bool IsFlagOnV(int flag) {
		return (flag & FLAG_V) == FLAG_V;
	}

	/// <summary>
	/// Adds the instance back without checking for duplicates, so each instance must be released
	/// only once.
	/// </summary>
	public static void ReleaseMatchInfo(MatchInfo m)
	{
		_matchInfoPool.Add(m);
	}

	/// <summary>
	/// Takes the last pooled instance and clears it; when the pool is empty a fresh one is
	/// allocated instead.
	/// </summary>
	public static MatchInfo GetMatchInfo()
	{
		if (_matchInfoPool.Count > 0)
		{
			MatchInfo m = _matchInfoPool[_matchInfoPool.Count - 1];
			_matchInfoPool.RemoveAt(_matchInfoPool.Count - 1);
			m.Clear();
			return m;
		}
		else
		{
			return new MatchInfo();
		}
	}

	/// <summary>
	/// Extends left and right from center while neighbouring cells share its colour and their row
	/// flag is free; two or more neighbours make a line of three or more, which is flagged and
	/// appended to info.matched.
	/// </summary>
	private static bool CheckMatchH(Page page, Position center, MatchInfo info)
	{
		Position p1 = center;
		List<Position> res = new List<Position>();

		if (IsFlagOnH(_matchFlags[center.col, center.row])) return false;

		p1.col -= 1;
		while (p1.col >= 1)
		{
			if (CanMatch(page, p1, p1.col + 1, p1.row, FLAG_H))
			{
				res.Insert(0, p1);
			}
			else
			{
				break;
			}
			p1.col -= 1;
		}

		p1 = center;
		p1.col += 1;
		while (p1.col < 11)
		{
			if (CanMatch(page, p1, p1.col - 1, p1.row, FLAG_H))
			{
				res.Add(p1);
			}
			else
			{
				break;
			}
			p1.col += 1;
		}

		if (res.Count >= 2)
		{
			for (int i = 0; i < res.Count; i++)
			{
				_matchFlags[res[i].col, res[i].row] |= FLAG_H;
			}
			_matchFlags[center.col, center.row] |= FLAG_H;
			info.matched.AddRange(res);

			// Type only rises by enum order. For example, 4 neighbours (five in a row) give
			// Match5; a second line crossing an existing one gives MatchT; 3 neighbours give
			// Match4V, a rocket whose direction crosses the line; otherwise Match3.
			if (res.Count >= 4 && info.type < MatchInfo.Type.Match5)
			{
				info.type = MatchInfo.Type.Match5;
			}
			else if (info.type != MatchInfo.Type.MatchSqure &&
				(MatchInfo.Type.Match3 <= info.type && info.type <= MatchInfo.Type.Match4V))
			{
				info.type = MatchInfo.Type.MatchT;
			}
			else if (res.Count >= 3 && info.type < MatchInfo.Type.Match4H)
			{
				info.type = MatchInfo.Type.Match4V;
			}
			else if (info.type < MatchInfo.Type.Match3)
			{
				info.type = MatchInfo.Type.Match3;
			}
			return true;
		}

		return false;
	}

	/// <summary>
	/// Mirror of CheckMatchH over the column, using FLAG_V; four in a column gives Match4H.
	/// </summary>
	private static bool CheckMatchV(Page page, Position center, MatchInfo info)
	{
		Position p1 = center;
		List<Position> res = new List<Position>();

		if (IsFlagOnV(_matchFlags[center.col, center.row])) return false;

		p1 = center;
		p1.row -= 1;
		while (p1.row >= 0)
		{
			if (CanMatch(page, p1, p1.col, p1.row + 1, FLAG_V))
			{
				res.Insert(0, p1);
			}
			else
				break;
			p1.row -= 1;
		}

		p1 = center;
		p1.row += 1;
		while (p1.row < 12)
		{
			if (CanMatch(page, p1, p1.col, p1.row - 1, FLAG_V))
			{
				res.Add(p1);
			}
			else
				break;
			p1.row += 1;
		}

		if (res.Count >= 2)
		{
			for (int i = 0; i < res.Count; i++)
			{
				_matchFlags[res[i].col, res[i].row] |= FLAG_V;
			}
			_matchFlags[center.col, center.row] |= FLAG_V;
			info.matched.AddRange(res);

			if (res.Count >= 4 && info.type < MatchInfo.Type.Match5)
			{
				info.type = MatchInfo.Type.Match5;
			}
			else if (info.type != MatchInfo.Type.MatchSqure &&
				(MatchInfo.Type.Match3 <= info.type && info.type <= MatchInfo.Type.Match4V) &&
				res.Count >= 2)
			{
				info.type = MatchInfo.Type.MatchT;
			}
			else if (res.Count >= 3 && info.type < MatchInfo.Type.Match4H)
			{
				info.type = MatchInfo.Type.Match4H;
			}
			else if (info.type < MatchInfo.Type.Match3)
			{
				info.type = MatchInfo.Type.Match3;
			}

			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Tries each quadrant in turn; all three of its cells must be on the board and match center's
	/// colour with either direction flag still free, otherwise the collected cells are dropped and
	/// the next quadrant is tried.
	/// </summary>
	private static bool CheckMatchSquare(Page page, Position center, MatchInfo info)
	{
		if (_matchFlags[center.col, center.row] == FLAG_ALL) return false;
		
		_CheckMatchSquarePositions.Clear();

		Position p1 = center;
		bool ok = false;
		for (int i = 0; i < SQURE_POSITION.Length; i++)
		{
			for (int j = SQURE_POSITION[i].Length - 1; j >= 0; j--)
			{
				p1 = center + SQURE_POSITION[i][j];
				if (Page.IsInBoard(p1) && (CanMatch(page, center, p1.col, p1.row, FLAG_V) || CanMatch(page, center, p1.col, p1.row, FLAG_H)))
				{
					ok = true;
					_CheckMatchSquarePositions.Add(p1);
				}
				else
				{
					ok = false;
					_CheckMatchSquarePositions.Clear();
					break;
				}
			}

			if (ok) break;
		}

		// The square overrides any earlier type; each of its cells is then extended into rows and
		// columns, so a square touching a four-line can be raised to a rocket or Match5, and those
		// cells are marked fully consumed.
		if (ok) {
			info.type = MatchInfo.Type.MatchSqure;
			Util.UnionList(_CheckMatchSquarePositions, info.matched);
			_matchFlags[center.col, center.row] = FLAG_ALL;
			for (int i = 0; i < _CheckMatchSquarePositions.Count; i++)
			{
				CheckMatchH(page, _CheckMatchSquarePositions[i], info);
				CheckMatchV(page, _CheckMatchSquarePositions[i], info);
				_matchFlags[_CheckMatchSquarePositions[i].col, _CheckMatchSquarePositions[i].row] = FLAG_ALL;
			}
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns a pooled MatchInfo that is empty when center is already consumed or nothing matches;
	/// the caller owns the result and releases it.
	/// </summary>
	public static MatchInfo CheckMatch(Page page, Position center, bool forceCenter = false)
	{
		MatchInfo info = GetMatchInfo();
		if (forceCenter) info.center = center;

		if (_matchFlags[center.col, center.row] == FLAG_ALL)
		{
			return info;
		}

		CheckMatchH(page, center, info);
		CheckMatchV(page, center, info);

		// info.matched grows while this loop runs, so lines found from newly added cells are
		// followed too, which is how T and L shapes are detected.
		for (int i = 0; i < info.matched.Count; i++)
		{
			if (CheckMatchH(page, info.matched[i], info) && !forceCenter)
			{
				info.center = info.matched[i];
			}
			if (CheckMatchV(page, info.matched[i], info) && !forceCenter)
			{
				info.center = info.matched[i];
			}
		}

		// Squares are only sought for plain three-lines or no line at all; a lone cell is tried as
		// a square corner only when forced or when both of its coordinates are even.
		if (info.type == MatchInfo.Type.None || info.type == MatchInfo.Type.Match3)
		{
			if (info.type == MatchInfo.Type.Match3)
			{
				for (int i = 0; i < info.matched.Count; i++)
				{
					if (CheckMatchSquare(page, info.matched[i], info) && !forceCenter)
					{
						info.center = info.matched[i];
					}
				}
				if (info.type >= MatchInfo.Type.MatchSqure)
				{
					for (int i = 0; i < info.matched.Count; i ++)
					{
						Position p1 = info.matched[i];
						for (int j = info.matched.Count - 1; j > i; j--)
						{
							if (p1 == info.matched[j])
							{
								info.matched.RemoveAt(j);
							}
						}
					}
				}
			}
			else if (forceCenter || center.col %2 == 0 && center.row % 2 == 0)
			{
				if (CheckMatchSquare(page, center, info) && !forceCenter)
				{
					info.center = center;
				}
			}
		}

		if (info.IsMatched())
		{
			// The center is inserted first and duplicates are removed while keeping the first
			// occurrence, then every reported cell is marked fully consumed.
			info.matched.Insert(0, center);

			for (int i = 0; i < info.matched.Count; i++)
			{
				for (int j = info.matched.Count - 1; j > i; j--)
				{
					if (info.matched[i] == info.matched[j])
					{
						info.matched.RemoveAt(j);
					}
				}
				_matchFlags[info.matched[i].col, info.matched[i].row] = FLAG_ALL;
			}

			// Without a line-crossing cell, the middle cell becomes the center: with 3 cells, 3/2f
			// + 0.1 floors to index 1; with 4 cells, 2.1 floors to index 2.
			if (!forceCenter && info.center.col < 0)
			{
				info.center = info.matched[Mathf.FloorToInt(info.matched.Count / 2f + 0.1f)];
			}

			// Large merged groups are upgraded by size alone: 8 or more cells give Match5, 7 give
			// MatchT.
			if (info.type < MatchInfo.Type.Match5 && info.matched.Count >= 8)
			{
				info.type = MatchInfo.Type.Match5;
			}
			else if (info.type < MatchInfo.Type.MatchT && info.matched.Count >= 7)
			{
				info.type = MatchInfo.Type.MatchT;
			}

			// Colour is read from the block at the chosen center; a non-matchable block there
			// yields ColorType.None.
			IMatchableBlock b = page.GetBlock(info.center) as IMatchableBlock;
			if (b != null)
			{
				info.color = b.GetColor();
			}
			else
			{
				info.color = NormalBlock.ColorType.None;
			}
		}

		return info;
	}

	/// <summary>
	/// False when either cell's flag for this direction is already set, when either block is
	/// missing or not matchable, or when their colours differ. The two scratch fields are
	/// overwritten on every call.
	/// </summary>
	private static bool CanMatch(Page page, Position p1, int p2col, int p2row, int flag)
	{
		if (Util.FlagOn(_matchFlags[p1.col, p1.row], flag) ||
				Util.FlagOn(_matchFlags[p2col, p2row], flag))
			return false;

		_canMatchBlock1 = page.GetBlock(p1) as IMatchableBlock;
		_canMatchBlock2 = page.GetBlock(p2col, p2row) as IMatchableBlock;

		if (_canMatchBlock1 == null || _canMatchBlock2 == null || !_canMatchBlock1.CanMatch() || !_canMatchBlock2.CanMatch())
			return false;

		return _canMatchBlock1.GetColor() == _canMatchBlock2.GetColor();
	}

	/// <summary>
	/// Clears flags from index 1 upward, then marks empty or non-matchable cells as fully consumed;
	/// index 0 in either dimension is not touched and keeps its earlier value.
	/// </summary>
	public static void PrepareMatchFlags(Page page)
	{
		//matchflags 미리 지정 ( 매치할 수 없는 블럭은 FLAG_ALL로 처리하기)
		for (int i = 1; i < _matchFlags.GetLength(0); i++)
		{
			for (int j = 1; j < _matchFlags.GetLength(1); j ++)
			{
				_matchFlags[i, j] = 0;//플래그 쌓일 수 있으니 초기화
			}
		}

		IMatchableBlock b;
		Block bb;
		Position bp = Position.Create();

		float time = Time.time;
		for (int i = 1; i < _matchFlags.GetLength(0); i++)
		{
			for (int j = 1; j < _matchFlags.GetLength(1); j ++)
			{
				if (_matchFlags[i, j] == FLAG_ALL)
					continue;

				bb = page.GetBlock(i, j);
				b = bb as IMatchableBlock;
				if (b == null)
				{
					_matchFlags[i, j] = FLAG_ALL;
				}
				else if (!b.CanMatch())
				{	// 매치하지 못하는 경우
					_matchFlags[i, j] = FLAG_ALL;
				}
			}
		}
	}

	/// <summary>
	/// Swaps the two cells' flags so they follow their blocks after a swap.
	/// </summary>
	public static void ChangeMatchFlags(Page page, Position p1, Position p2)
	{
		int tmp = _matchFlags[p1.col, p1.row];
		_matchFlags[p1.col, p1.row] = _matchFlags[p2.col, p2.row];
		_matchFlags[p2.col, p2.row] = tmp;
	}
}

public class MatchInfo
{
	/// <summary>
	/// Comparisons in BlockMatcher depend on this declaration order, so inserting or reordering
	/// members changes how match types are upgraded.
	/// </summary>
	public enum Type
	{
		None = 0,
		Match3,
		MatchSqure,
		Match4H,
		Match4V,
		MatchT,
		Match5,
		// Plain three in a row; anything above it makes a special block.
		Matched = Match3
	}

	public Type type;
	public NormalBlock.ColorType color;
	public List<Position> matched = new List<Position>();
	/// <summary>
	/// A column below zero means no center has been chosen yet.
	/// </summary>
	public Position center = new Position(-1, -1);

	public MatchInfo()
	{
	}

	public bool IsMatched()
	{
		return type >= Type.Match3;
	}

	/// <summary>
	/// Returns null for None and Match3, which create no special block.
	/// </summary>
	public string SpecialBlockID()
	{
		string ret = null;
		switch (type)
		{
			case Type.Match4H:
			ret = "rocket_h";
			break;
			case Type.Match4V:
			ret = "rocket_v";
			break;
			case Type.Match5:
			ret = "raygun";
			break;
			case Type.MatchSqure:
			ret = "star";
			break;
			case Type.MatchT:
			ret = "bomb";
			break;
		}
		return ret;
	}

	public void Clear()
	{
		type = Type.None;
		center.Reset(-1, -1);
		matched.Clear();
	}

	/// <summary>
	/// Appends to matched without clearing it, so the target should be freshly cleared first.
	/// </summary>
	public void Copy(MatchInfo from)
	{
		type = from.type;
		center = from.center;
		matched.AddRange(from.matched);
	}

}
