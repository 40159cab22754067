// Stand-in for the Firebase Unity SDK core (Firebase.FirebaseApp, Firebase.DependencyStatus): the
// dependency check completes at once with Available.
using System.Threading.Tasks;

namespace Firebase
{
	public enum DependencyStatus
	{
		Available,
		UnavailableOther
	}

	public sealed class FirebaseApp
	{
		FirebaseApp()
		{
		}

		public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
	}
}
