// Stand-in for UnityEngine.UI.GraphicRaycaster: present so input can be switched off per canvas (no raycasting here).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class GraphicRaycaster : BaseRaycaster
	{
		public enum BlockingObjects
		{
			None = 0,
			TwoD = 1,
			ThreeD = 2,
			All = 3,
		}

		[SerializeField] bool m_IgnoreReversedGraphics = true;
		[SerializeField] BlockingObjects m_BlockingObjects = BlockingObjects.None;

		public bool ignoreReversedGraphics
		{
			get => m_IgnoreReversedGraphics;
			set => m_IgnoreReversedGraphics = value;
		}

		public BlockingObjects blockingObjects
		{
			get => m_BlockingObjects;
			set => m_BlockingObjects = value;
		}
	}
}
