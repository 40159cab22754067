/*
 * Tracks the spreading jelly blocks of two kinds on an 11 by 12 grid and makes them grow between
 * turns. A turn opens with OnStartedTurn and closes with OnEndedTurn. In between, OnAttacked
 * counts hits per kind, and a kind that is present but was not hit spreads onto a random free
 * neighbouring block. Spreading places a pooled block over the target, plays a travel animation
 * from the source cell, and finalises the new block when the animation reports back. OnRemoved and
 * ReleaseManager take blocks off the grid and keep the neighbours' visuals refreshed.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Firebase.Analytics;

public class JellrotManager : MonoBehaviourEx {
  public int Count = 0;

  int CountJellro = 0;
  int CountJellrot = 0;

  /// <summary>
  /// Indexed as [col, row]; Get returns null for any position outside 0..10 columns and 0..11 rows.
  /// </summary>
  Jellrot[,] Jellrots = new Jellrot[11, 12];

  bool recording = false;
  int attackedCountJellrot = 0;
  int attackedCountJellro = 0;

  Position spreadDirection;
  bool hasJellro = false;

  List<Jellrot> _foundTarget = new List<Jellrot>();

  protected override void OnDestroy () {
    base.OnDestroy();

    Jellrots = null;
    _foundTarget = null;
  }

  /// <summary>
  /// Each call raises the counters without checking the cell, so registering a cell twice counts it
  /// twice.
  /// </summary>
  public void Set (Jellrot j, Position p) {
    Jellrots[p.col, p.row] = j;

    j.Position = p;
    j.Manager = this;

    Count++;

    if (j is Jellro) CountJellro++;
    else CountJellrot++;
  }

  public Jellrot Get (Position p) {
    if (p.col < 0 || p.col >= 11)
      return null;
    if (p.row < 0 || p.row >= 12)
      return null;

    return Jellrots[p.col, p.row];
  }

  public bool HasJoint (Position p, int where) {
    var target = Get(p);

    if (target == null) return false;

    return target.HasJoint(where);
  }

  public bool IsEixsts (string typeid, Position p) {
    var target = Get(p);

    if (target == null) return false;
    
    return target.TypeID == typeid;
  }

  public void Refresh () {
    var position = Position.Create();
    // Rows start at 1, so row 0 is never visited here or in the other full-grid loops.
    for (; position.col < 11; position.col++) {
      for (position.row = 1; position.row < 12; position.row++) {
        var target = Jellrots[position.col, position.row];
        if (target != null) 
          target.OnStarted(thisObj => {
            ((Jellrot)thisObj).Refresh(false);
          });
      }
    }
  }

  public void OnStartedTurn (Page page) {
    // If the previous turn was never closed, it is closed first so its spread still happens.
    if (recording) OnEndedTurn(page);
    
    recording = true;
    attackedCountJellrot = 0;
    attackedCountJellro = 0;
  }

  public void OnEndedTurn (Page page) {
    if (recording) {
      recording = false;

      // A kind spreads only if at least one of its blocks exists and none of them was hit during
      // the turn.
      if (CountJellrot > 0 && attackedCountJellrot == 0) {
        Spread("jellrot", page);
      }

      if (CountJellro > 0 && attackedCountJellro == 0) {
        Spread("jellro", page);
      }
    }
  }

  Block FindTarget (Page page, List<Position> near, string typeid) {
    var position = Position.Create();
    _foundTarget.Clear();

    Jellrot target;
    for (; position.col < 11; position.col++) {
      for (position.row = 1 ; position.row < 12; position.row++) {
        target = Jellrots[position.col, position.row];
        // A candidate is one of the requested kind with nothing already stacked over it.
        if (target != null && target.Over == null && target.TypeID == typeid) {
          _foundTarget.Add(target);
        }
      }
    }

    if (_foundTarget.Count == 0) return null;
    
    Block block;
    BlockContainer container;
    // Runs once per candidate and removes one at random each pass, so each candidate is tried once
    // in random order. Neighbours are tried in the shuffled order, and the first usable one wins.
    for (int i = _foundTarget.Count - 1; i >= 0; i--) {
      var randInt = Util.Random(0, _foundTarget.Count - 1);
      target = _foundTarget[randInt];
      _foundTarget.RemoveAt(randInt);

      for (int j = 0; j < near.Count; j++) {
        container = page.GetContainer(target.Position + near[j]);
        if (container == null || container.IsLockedEmpty() || container.IsLockedStarAttack()) continue;

        block = page.GetBlock(target.Position + near[j]);
        if (block != null && block.TopBlock.CanSetOver("jellrot", 0.49f) && Wall.CanThrough(page, page, target.Position, block.Position)) {
          // Stored on the instance and read later by the spread callbacks to pick sprites and
          // animations.
          spreadDirection = near[j];

          return block.TopBlock;
        }
      }
    }

    return null;
  }

  void SpreadJellro () {
    Jellrot target;

    var position = Position.Create();
    _foundTarget.Clear();

    for (; position.col < 11; position.col++) {
      for (position.row = 1 ; position.row < 12; position.row++) {
        target = Jellrots[position.col, position.row];
        // Only living thin blocks (life 1) are thickened, and one is chosen at random.
        if (target is Jellro && target.IsOnState(Block.STATE_ALIVE) && target.Life == 1) {
          _foundTarget.Add(target);
        }
      }
    }

    if (_foundTarget.Count > 0) {
      target = _foundTarget[Util.Random(0, _foundTarget.Count - 1)];

      target.Life = 2;
      target.OnChangedLife(false);

      SoundManager.Instance.PlayEffect("jellrot_spread");
    }
  }

  void Spread (string typeid, Page page) {
    var near = new List<Position>(Position.Near);
    Util.Shuffle(near, 4);
    var target = FindTarget(page, near, typeid);
    if (target == null) {
      // A thin-to-thick growth still happens when there is nowhere to spread.
      if (typeid == "jellro") SpreadJellro();
      return;
    }


    if (typeid == "jellro") {
      SpreadJellro();
    }

    var source = BlockPool.Instance.GetItem<Jellrot>(typeid, Page.GetLocalPosition(target.Position, 0.49f), transform);

    source.Life = 1;
    source.Manager = this;
    source.Position = target.Position;

    source.Under = target;
    source.State = 0;

    // Saved so the callback can tell whether the covered block was replaced while the animation
    // ran.
    var createTime = target.CreatedTime;

    target.Over = source;
    target.OnState(12);
    // The grid now points at the new block, while the covered block keeps a link to it through
    // Over.
    Jellrots[target.Position.col, target.Position.row] = source;

    // Hides one group of sprite pieces chosen by the spread direction. It then refreshes the new
    // block and the cell it spread from, which lies at its position minus the direction.
    source.OnStarted(() => {
      for (int i = 0; i < source.SpriteEnabled.Length; i++) {
        source.SpriteEnabled[i] = true;
      }

      if (spreadDirection.col > 0) {
        for (int i = 0; i < Jellrot.RightFlags.Length; i++) {
          source.SpriteEnabled[Jellrot.RightFlags[i]] = false;
        }
      } else if (spreadDirection.col < 0) {
        for (int i = 0; i < Jellrot.LeftFlags.Length; i++) {
          source.SpriteEnabled[Jellrot.LeftFlags[i]] = false;
        }
      } else if (spreadDirection.row > 0) {
        for (int i = 0; i < Jellrot.TopFlags.Length; i++) {
          source.SpriteEnabled[Jellrot.TopFlags[i]] = false;
        }
      } else if (spreadDirection.row < 0) {
        for (int i = 0; i < Jellrot.BottomFlags.Length; i++) {
          source.SpriteEnabled[Jellrot.BottomFlags[i]] = false;
        }
      }

      source.Refresh(true);

      var around = Get(source.Position - spreadDirection);
      if (around != null)
        around.Refresh(false);
    });

    // The travel animation starts at the source cell and moves to the new block in 0.2 seconds.
    BlockPool.Instance.GetItemAsync(source.AniId, delegate(AnimationEventListener e) {
      string ani;

      if (spreadDirection.col < 0) {
        ani = source.SpreadAniLeft;
      } else if (spreadDirection.col > 0) {
        ani = source.SpreadAniRight;
      } else if (spreadDirection.row > 0) {
        ani = source.SpreadAniTop;
      } else {
        ani = source.SpreadAniBottom;
      }

      SoundManager.Instance.PlayEffect("jellrot_spread");

      e.AniHelper.Play(ani);
      e.SetListener((ev) => {
        source.SetActiveUnder(false);

        source.OnStarted(() => {
          for (int i = 0; i < source.SpriteEnabled.Length; i++) {
            source.SpriteEnabled[i] = true;
          }
          source.Refresh(false);

          for (int i = 0; i < Position.Around.Length; i++) {
            var around = Get(source.Position + Position.Around[i]);
            if (around != null) {
              around.Refresh(true);
            }
          }

          source.OnState(Block.STATE_ALIVE);

          // If the covered block died or was replaced meanwhile, the new block is attacked at
          // once. Otherwise, state 12 is cleared from the covered block.
          if (!target.IsOnState(Block.STATE_ALIVE) || target.CreatedTime != createTime) {
            source.OnAttacked(page, Time.frameCount, 0);
          } else {
            target.OffState(12);
          }
        });

        e.ClearListener();
        BlockPool.Instance.ReleaseItem(e);
      });
      e.transform.DOLocalMove(source.transform.localPosition, 0.2f);
    }, Page.GetLocalPosition(target.Position - spreadDirection, 0.48000002f), transform);

    // Counters rise right away, not when the animation ends.
    Count++;
    if (source is Jellro) CountJellro++;
    else CountJellrot++;

    EventManager.TriggerEvent(EventName.Game_AddedBlock, source);
  }

  public void OnAttacked (Jellrot j) {
    if (j is Jellro) attackedCountJellro++;
    else attackedCountJellrot++;
  }

  public void OnRemoved (Jellrot j) {
    // Shows the block beneath again, clears the cell, and refreshes all surrounding blocks so
    // their joints redraw.
    j.SetActiveUnder(true);

    if (j is Jellro) CountJellro--;
    else CountJellrot--;

    Count--;

    Jellrots[j.Position.col, j.Position.row] = null;

    for (int i = 0; i < Position.Around.Length; i++) {
      var around = Get(j.Position + Position.Around[i]);
      if (around != null) {
        around.Refresh(false);
      }
    }
  }

  public void ReleaseManager () {
    var position = Position.Create();
    for (; position.col < 11; position.col++) {
      for (position.row = 1; position.row < 12; position.row++) {
        var item = Get(position);
        if (item != null) {
          Jellrots[position.col, position.row] = null;
          item.Manager = null;
        
          // Only items still marked as in use go back to the pool; every grid cell visited is
          // cleared and detached either way.
          if (item.Using)
            BlockPool.Instance.ReleaseItem(item);
        }
      }
    }
  }
}
