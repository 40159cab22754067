// Stand-in for Anima2D (SpriteMesh, SpriteMeshInstance): the mesh asset and the component showing it;
// nothing is rendered here.
using UnityEngine;

namespace Anima2D
{
	public class SpriteMesh : ScriptableObject
	{
	}

	public class SpriteMeshInstance : MonoBehaviour
	{
		[SerializeField] SpriteMesh m_SpriteMesh;

		public SpriteMesh spriteMesh
		{
			get => m_SpriteMesh;
			set => m_SpriteMesh = value;
		}
	}
}
