/*
 * Value type pairing a world position with a number of moves.
 */
using UnityEngine;

public struct Game_BoughtMoves
{
	public Vector3 position;
	public int moves;
	public Game_BoughtMoves(Vector3 p, int m) {
		position = p;
		moves = m;
	}
}
