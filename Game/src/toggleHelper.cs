/*
 * Plays the button click sound whenever the sibling Toggle's value changes, in either direction.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent (typeof (Toggle))]
public class ToggleHelper : MonoBehaviourEx {
    protected override void Started()
    {
        base.Started();
        var toggle = GetComponent<Toggle>();
        toggle.onValueChanged.AddListener(OnChangedToggle);
    }
    
	void OnChangedToggle(bool toggle)
    {
        SoundManager.Instance.PlayEffect("btnclick", 31);
    }
}
