/*
 * Per-child flag; when Except is set, UIAlignHelper ignores that child.
 */
using UnityEngine;

public class UIAlignHelperElement : MonoBehaviourEx {
    public bool Except;
}
