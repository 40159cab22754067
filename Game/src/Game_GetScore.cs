using UnityEngine;

/// <summary>
/// Payload of Game_GetScore: points scored at a world position. color picks the score font;
/// White (the default, for scores of no block colour) becomes a random colour.
/// </summary>
public class Game_GetScore
{
	public int score;
	public Vector3 position;
	public NormalBlock.ColorType color = NormalBlock.ColorType.White;
}
