/*
 * A crushable object that also takes side hits: a side attack is passed to the block on top if
 * there is one, otherwise it is applied as a normal attack with direction 0 unless this attack
 * time already hit it once.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class CrushableObstacle : CrushableObject {

  public CrushableObstacle() {
  }

  public override bool OnSideAttacked(Page page, int attackTime, string with = null) {
    if(Over != null)
      return Over.OnSideAttacked(page, attackTime, with);
    if(_attackedTime == attackTime && _attackedCount == 1)
      return false;
    return OnAttacked(page, attackTime, 0, with);
  }
}
