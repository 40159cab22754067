// The host's part of the start (what Unity does for the game): boots the engine stand-in, loads
// the first scene and creates each scene's root objects from its stand-in in Resources/Scenes.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
	public const string FirstScene = "Scenes/title";

	public static void Start(string dataPath = null)
	{
		// As Unity does, the game's scripts are loaded before its first scene.
		System.Reflection.Assembly.Load("Game");
		Engine.Boot(null, dataPath);
		Engine.SceneBuilder = BuildScene;
		SceneManager.LoadScene(FirstScene);
	}

	// A scene stand-in is a prefab whose children are the scene's root objects. It is copied whole, so references
	// between its objects (a canvas's camera) point into the new scene, then its children become the roots.
	static void BuildScene(string name)
	{
		GameObject scene = Resources.Load<GameObject>("Scenes/" + name);
		if (scene == null) return;
		Transform copy = Object.Instantiate(scene).transform;
		while (copy.childCount > 0)
			copy.GetChild(0).SetParent(null, false);
		Object.DestroyImmediate(copy.gameObject);
	}
}
