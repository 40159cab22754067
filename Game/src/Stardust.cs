/*
 * A block linked to a StardustManager, with a fixed depth of 18.3, that ignores every attack by
 * returning false.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class Stardust : Block {
    public const string ID = "stardust";
    public const string GoalID = "stardust";
    public const float FixedZ = 18.3f;

    public StardustManager Manager;

    public Stardust() {
    }

    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null) {
        return false;
    }
}
