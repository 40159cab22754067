/*
 * Gives several UIAlignHelpers one shared scale: the smallest FitScaleFactor among the helpers
 * that use FitScale is applied to all of them.
 */
using UnityEngine;
using UnityEngine.Events;

public class UIAlignHelperGroup : MonoBehaviourEx {
    public UIAlignHelper[] List;

    protected override void Started()
    {
        base.Started();
        Refresh();
        if (List != null)
        {
            for (int i = 0; i < List.Length; i++)
            {
                // Points each helper's RefreshCallback back to this group.
                List[i].RefreshCallback = new UnityAction(this.Refresh);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        List = null;
    }

    public void Refresh()
    {
        if (List != null)
        {
            float factor = 1;
            for (int i = 0; i < List.Length; i++)
            {
                if (List[i].FitScale)
                    if(List[i].FitScaleFactor < factor)
                        factor = List[i].FitScaleFactor;
            }

            for (int i = 0; i < List.Length; i++)
            {
                if (List[i].FitScale)
                {
                    // Example: factors 0.8 and 0.5 make both helpers lay out at 0.5 of their
                    // original sizes.
                    List[i].Fit(List[i].OrgSize * factor, factor);
                }
            }
        }
    }
}
