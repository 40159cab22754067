/*
 * No-moves popup that adds nothing to BasePopup's start behaviour.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class NomovesPopup : BasePopup 
{
    protected override void Started ()
    {
        base.Started ();
    }
}
