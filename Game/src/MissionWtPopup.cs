/*
 * Mission popup variant whose goal setup and goal updates do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class MissionWtPopup : MissionPopup
{
    public override void SetMission (Config.Goal goal, bool hardLevel)
    {}

    public override void UpdateGoal (Config.Goal goal)
    {}
}
