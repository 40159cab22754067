// Stand-in for UnityEngine.UI.GraphicRaycaster: switches a canvas's input off when disabled (the EventSystem stand-in does the raycasting).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class GraphicRaycaster : BaseRaycaster
	{

	}
}
