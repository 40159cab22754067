/*
 * A board block with a life counter that is removed after enough hits. OnAttacked lets the base
 * class decide whether a hit counts, spawns a size-dependent hit effect for special-block hits,
 * and then runs SubLife, OnChangedLife, the ATTACKED state and OnAfterAttacked in that order. When
 * Life reaches 0, OnLifeZero plays the remove animation and removes the block in its callback.
 * Life comes from the "life" property, falling back to DefaultLife, and is written to and read
 * from JSON. Subclasses override SubLife and OnChangedLife to change damage and visuals.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class CrushableObject : Block {

  public int DefaultLife;
  public int Life;
  /// <summary>
  /// InitLife keeps the life the block started with, while Life counts down as hits land.
  /// </summary>
  public int InitLife;

  protected SpriteRenderer _img;

  public CrushableObject() {
  }

  public override bool IsObstacle() {
    return true;
  }

  protected override void Started() {
    base.Started();
    if(transform.Find("img") != null) {
      _img = transform.Find("img").GetComponent<SpriteRenderer>();
    }
  }

  protected override void OnDestroy() {
    base.OnDestroy();
    _img = null;
  }

  public override void OnReuse() {
    base.OnReuse();
    // A reused block starts again at full DefaultLife, whatever damage it took before.
    InitLife = Life = DefaultLife;
  }

  public override bool CanAttack(int attackTime = -1) {
    // A block at zero life refuses attacks whatever the base class would allow.
    if(Life > 0)
      return base.CanAttack(attackTime);
    else
      return false;
  }

  public override bool CanRaygunAttack(int attackTime = -1) {
    return false;
  }

  public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null) {
    if(!base.OnAttacked(page, attackTime, direction, with))
      return false;

    // Repeats the zero-life guard for callers that reach OnAttacked without going through
    // CanAttack.
    if(Life == 0)
      return false;

    if(SpecialBlock.IsSpecialBlock(with)) {
      string id = "eggmonina_s_hit";
      float delay = 0.5f;
      // The effect is chosen by footprint: more than 2 cells on either axis gives the large
      // effect, more than 1 the medium one, otherwise small with a 0.5s delay; a 2x3 block has row
      // 3 > 2, so it gets the large effect and 0.7s.
      if(BlockSize.col > 2 || BlockSize.row > 2) {
        id = "eggmonina_l_hit";
        delay = 0.7f;
      } else if(BlockSize.col > 1 || BlockSize.row > 1) {
        id = "eggmonina_m_hit";
        delay = 0.7f;
      }
      Vector3 pos = Util.Vec3(transform.localPosition, 0.1f);
      // Moves the effect to the centre of a multi-cell block; a 2x2 block shifts half a cell on
      // each axis. The next two lines add random jitter of up to ±30% of a cell.
      pos.x += (BlockSize.col - 1) * Size.x * 0.5f;
      pos.y += (BlockSize.row - 1) * Size.y * 0.5f;
      pos.x += Util.Random(0.0f, Size.x * 0.6f) - Size.x * 0.3f;
      pos.y += Util.Random(0.0f, Size.y * 0.6f) - Size.y * 0.3f;
      Transform hitEff = EffectPool.Instance.GetItem<Transform>(id, pos, transform.parent);
      // The pooled effect is released after the delay; SetTarget makes the parent transform the
      // DOTween target of this delayed call.
      DOVirtual.DelayedCall(delay, delegate() {
        EffectPool.Instance.ReleaseItem(hitEff);
      }).SetTarget(transform.parent);
    }

    // Life drops before OnChangedLife so overrides see the new value, and OnAfterAttacked runs
    // last to decide on removal.
    SubLife(with);
    OnChangedLife(true);
    OnState(States.ATTACKED);
    OnAfterAttacked(page, with);
    return true;
  }

  protected virtual void SubLife(string with) {
    // Combo hits take 2 and are clamped at 0, so Life 1 becomes 0, not -1.
    if(SpecialBlock.IsRaygunRaygun(with) || SpecialBlock.IsBombBomb(with))
      Life = Mathf.Max(Life - 2, 0);
    else
      Life--;
  }

  protected virtual void OnAfterAttacked(Page page, string with = null) {
    // At zero the block is removed; otherwise the ATTACKED state is cleared at once.
    if(Life == 0)
      OnLifeZero(page, with);
    else
      OffState(States.ATTACKED);
  }

  protected virtual void OnLifeZero(Page page, string with = null) {
    PlayRemoveAni(delegate() {
      // Removal waits for the remove animation to call back.
      RemoveSelf(page, Under == null, false, false, true);
    }, with);
  }

  public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties) {
    base.ApplyPropertiesBeforeStart(properties);
    if(properties != null && properties.ContainsKey("life")) {
      InitLife = Life = JsonUtil.GetInt(properties, "life", 0);
    }
    // A missing or zero "life" value falls back to DefaultLife.
    if(Life == 0) {
      InitLife = Life = DefaultLife;
    }
  }

  public override void ApplyProperties(Dictionary<string, object> properties) {
    base.ApplyProperties(properties);
    if(properties != null && properties.ContainsKey("life")) {
      InitLife = Life = JsonUtil.GetInt(properties, "life", 0);
    }
    if(Life == 0) {
      InitLife = Life = DefaultLife;
    }
    // Notifies subclasses with attacked=false so they refresh visuals without attack sounds.
    OnChangedLife(false);
  }

  public virtual void OnChangedLife(bool attacked) {
  }

  public override Dictionary<string, object> JsonData() {
    Dictionary<string, object> data = base.JsonData();
    data.Add("life", Life);
    return data;
  }

  public override void FromJsonData(System.Collections.IDictionary data) {
    base.FromJsonData(data);
    // Only Life is restored here; the refresh waits through OnStarted until the block has started.
    Life = JsonUtil.GetInt(data, "life", 0);
    OnStarted(delegate() {
      OnChangedLife(false);
    });
  }

  public void FireScoreEvent() {
    // Score events fire only in weekly tour mode, from a point shifted right by 0.4 of a cell
    // unless the column is 10, converted to world space through the parent.
    if(Session.IsWeeklyTourMode()) {
      Vector3 pos = transform.localPosition;
      if(Position.col != 10)
        pos.x += Size.x * 0.4f;
      FireScoreEvent(transform.parent.TransformPoint(pos), Score);
    }
  }
}
