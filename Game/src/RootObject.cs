using UnityEngine;

/// <summary>
/// Root object of a scene (GameRootObject in the game scene). DesignResolution is the canvas size
/// the UI was laid out for; code compares the real canvas with it to scale.
/// </summary>
public class RootObject : MonoBehaviourEx
{
	public static Vector2 DesignResolution = new Vector2(720, 1280);
}
