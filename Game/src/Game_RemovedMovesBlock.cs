/*
 * Value type carrying a Page, a start position and a move count.
 */
using UnityEngine;

public struct Game_RemovedMovesBlock
{
	public Page page;
	public Vector3 from;
	public int moves;

	public Game_RemovedMovesBlock(Page p, Vector3 f, int m) {
		page = p;
		from = f;
		moves = m;
	}
}
