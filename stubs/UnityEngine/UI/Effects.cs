// Stand-in for UnityEngine.UI.BaseMeshEffect, Shadow and Outline: effect settings only (no mesh here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class BaseMeshEffect : UIBehaviour
	{
	}

	public class Shadow : BaseMeshEffect
	{

	}

}
