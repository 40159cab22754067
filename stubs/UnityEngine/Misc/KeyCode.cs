// Stand-in for UnityEngine.KeyCode (Unity's values; the keys a host can press).
namespace UnityEngine
{
	public enum KeyCode
	{
		Clear = 12,
		Escape = 27,
		A = 97,
		B = 98,
		D = 100,
		I = 105,
		N = 110,
		R = 114,
		X = 120,
		F2 = 283,
		F3 = 284,
		F5 = 286,
	}
}
