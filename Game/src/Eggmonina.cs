/*
 * Base for the egg monsters. It shows remaining life as a row of pooled icons, each worth two
 * points, plus a half icon for an odd remainder. The icons are kept in _lifeRenderers and
 * refreshed after start, on reuse and on every life change, but only when DefaultLife is above 2.
 * ScaredLife sets the point where IsScared turns true.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class Eggmonina : CrushableObstacle {
  protected Ani2dContainer _ani;
  protected Vector3 LifeRendererPosition;

  List<SpriteRenderer> _lifeRenderers;
  SpriteRenderer _halfLifeRenderer;

  public Eggmonina() {
  }

  protected virtual int ScaredLife {
    get {
      return 0;
    }
  }

  /// <summary>
  /// A monster is scared at or below ScaredLife, so with this base value of 0 it is scared only at
  /// zero life.
  /// </summary>
  public bool IsScared() {
    return Life <= ScaredLife;
  }

  protected override void Started() {
    base.Started();
    _ani = GetComponent<Ani2dContainer>();
    RefreshLife();
  }

  protected override void OnDestroy() {
    base.OnDestroy();
    _ani = null;
    _lifeRenderers = null;
    _halfLifeRenderer = null;
  }

  private void RemoveAllLifeRenderers() {
    if(_lifeRenderers != null)
      for(int i = 0; i < _lifeRenderers.Count; i++)
        BlockPool.Instance.ReleaseItem(_lifeRenderers[i]);
    if(_halfLifeRenderer != null)
      BlockPool.Instance.ReleaseItem(_halfLifeRenderer);
  }

  private void RefreshLife() {
    if(DefaultLife > 2) {
      if(_lifeRenderers == null)
        _lifeRenderers = new List<SpriteRenderer>();
      // For Life 5: lifeCount 2, 2.5 % 1 = 0.5 so half is true, and the row starts at
      // -(0.5+0.12)/2+0.125 = -0.185 from LifeRendererPosition. Full icons go at -0.185 and 0.065,
      // and the half icon at 0.315-0.065 = 0.25.
      int lifeCount = Mathf.FloorToInt(Life * 0.5f);
      bool half = ((Life * 0.5f) % 1) > 0;
      Vector3 pos = LifeRendererPosition;
      pos.x += (lifeCount * 0.25f + (half ? 0.12f : 0)) * -0.5f + 0.125f;
      for(int i = 0; i < lifeCount; i++) {
        // Existing icons are only moved; new ones are taken from BlockPool only when life has
        // grown.
        if(i < _lifeRenderers.Count) {
          _lifeRenderers[i].transform.localPosition = pos;
        } else {
          SpriteRenderer item = BlockPool.Instance.GetItem<SpriteRenderer>("monster_life", pos, transform);
          item.sharedMaterial = GameManager.Sprite3dMaterial;
          _lifeRenderers.Add(item);
        }
        pos.x += 0.25f;
      }
      // Surplus icons are released from the end of the list so the removals don't shift the
      // indices still to visit.
      for(int i = _lifeRenderers.Count - 1; i >= lifeCount; i--) {
        BlockPool.Instance.ReleaseItem(_lifeRenderers[i]);
        _lifeRenderers.RemoveAt(i);
      }
      // The half icon is created once and then moved, and it is released when life is even.
      if(half) {
        pos.x -= 0.065f;
        if(_halfLifeRenderer == null) {
          SpriteRenderer item = BlockPool.Instance.GetItem<SpriteRenderer>("monster_life_half", pos, transform);
          item.sharedMaterial = GameManager.Sprite3dMaterial;
          _halfLifeRenderer = item;
        } else {
          _halfLifeRenderer.transform.localPosition = pos;
        }
      } else if(_halfLifeRenderer != null) {
        BlockPool.Instance.ReleaseItem(_halfLifeRenderer);
        _halfLifeRenderer = null;
      }
    }
  }

  public override void OnReuse() {
    base.OnReuse();
    // Before start, Started itself does the refresh.
    if(IsStarted)
      RefreshLife();
  }

  public override void SetGlobalMasking(bool v) {
    if(_ani != null) {
      // Masking is applied once the animation container has started.
      _ani.OnStarted(delegate() {
        _ani.SetMasking(v);
      });
    }
    base.SetGlobalMasking(v);
  }

  public override void OnChangedLife(bool attacked) {
    base.OnChangedLife(attacked);
    // Monsters with DefaultLife of 2 or less show no icons.
    if(DefaultLife <= 2)
      return;
    OnStarted(delegate() {
      RefreshLife();
    });
  }
}
