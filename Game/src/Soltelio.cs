/*
 * Holds only the goal identifier for this type and has no behaviour of its own.
 */
using DG.Tweening;
using UnityEngine;
using Firebase.Analytics;

public class Soltelio : MonoBehaviourEx {
  public const string GoalID = "soltelio";
}
