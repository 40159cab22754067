// Stand-in for UnityEngine.RuntimePlatform and UnityEngine.NetworkReachability (Unity's values).
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		LinuxPlayer = 13,
	}

	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaLocalAreaNetwork = 2,
	}
}
