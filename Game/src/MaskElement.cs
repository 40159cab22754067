/*
 * Marker component that carries a single ExceptEditMaterial flag and has no behaviour.
 */
using UnityEngine;

public class MaskElement : MonoBehaviour
{
    public bool ExceptEditMaterial;
}
