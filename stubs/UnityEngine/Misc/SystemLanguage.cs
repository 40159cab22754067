// Stand-in for UnityEngine.SystemLanguage (the values the game names, with Unity's numbers).
namespace UnityEngine
{
	public enum SystemLanguage
	{
		Arabic = 1,
		Chinese = 6,
		English = 10,
		Indonesian = 20,
		Japanese = 22,
		Korean = 23,
		Russian = 30,
		Thai = 36,
		Vietnamese = 39,
		ChineseSimplified = 40,
		ChineseTraditional = 41,
		Unknown = 42,
	}
}
