/*
 * A board block that holds at most one ball, chosen by weighted random from its config. The ball's
 * OnRemoved is wired to this maker: when the ball goes, the maker raises an event if it is still
 * alive, returns the ball to the pool, and reports CBID_REMOVE. Attacks on the maker are forwarded
 * to the ball once the base class accepts them. The ball's id and data are saved and restored
 * through the JSON methods.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Firebase.Analytics;

public class SoltelioBallMaker : BlockMaker {
  public const string ID = "oddrygen";

  protected SoltelioBall _soltelioBall;

  public SoltelioBall CurrentSoltelioBall {
    get {
      return _soltelioBall;
    }
  }

  public Vector3 SoltelioBallPosition {
    get {
      if (_soltelioBall == null) {
        return Vector3.zero;
      } else {
        return _soltelioBall.transform.position;
      }
    }
  }

  public int SoltelioBallEnergy {
    get {
      if (_soltelioBall == null) {
        return 0;
      } else {
        return _soltelioBall.Energy;
      }
    }
  }

  public bool HoldOn = false;

  public void Make (Page page, bool noAni) {
    Make(page);

    // Make returns early when a ball already exists, so with noAni the reset animation plays on
    // whichever ball is present.
    if (noAni && _soltelioBall != null) {
      _soltelioBall.PlayReset();
    }
  }


  public override void Make (Page page) {
    // Only one ball at a time; HoldOn pauses generation.
    if (_soltelioBall != null) return;

    if (HoldOn) return;

    // Cumulative weighted pick. With rates 2 and 3 and a draw of 3.5, the running total is 2 and
    // then 5, so the second id is made. If no running total reaches the draw, no ball is made.
    float rand = Util.Random(0f, Config.totalGenRate);
    float total = 0f;

    for (int i = 0; i < Config.genItems.Length; i++) {
      total += Config.genItems[i].genRate;
      if (rand <= total) {
        InitBlock(Config.genItems[i].id);
        SoundManager.Instance.PlayEffect("obstacle_bubble1");
        break;
      }
    }
  }

  void InitBlock (string ballid) {
    _soltelioBall = BlockPool.Instance.GetItem<SoltelioBall>(ballid, new Vector3(0, 0, -0.51f), transform);
    _soltelioBall.OnState(STATE_ALIVE);
    
    _soltelioBall.OnRemoved = OnSoltelioBallRemoved;
  }
  
  void OnSoltelioBallRemoved () {
    // The event is raised only while the maker is alive. Release and the callback happen in every
    // case.
    if (IsOnState(STATE_ALIVE)) {
      EventManager.TriggerEvent(EventName.Game_RemovedSoltelioBall, this);
    }

    BlockPool.Instance.ReleaseItem(_soltelioBall);
    _soltelioBall = null;
    
    Callback(CBID_REMOVE, 1);
  }

  public override void PlayRemoveAni (UnityAction callback = null, string with = null) {
    OnStarted(() => {
      base.PlayRemoveAni(callback, with);
      // A live ball plays its own removal and reports through OnSoltelioBallRemoved; with no ball the
      // maker reports at once.
      if (_soltelioBall != null && _soltelioBall.IsOnState(STATE_ALIVE)) {
        _soltelioBall.OnStarted(() => {
          _soltelioBall.PlayRemoveAni(OnSoltelioBallRemoved);
        });
      } else if (_soltelioBall == null) {
        Callback(CBID_REMOVE, 1);
      }
    });
  }

  public override bool IsBoardBlock () {
    return true;
  }

  public override bool CanAttack (int attackTime = -1) {
    // Counts as attackable if either the maker itself or its ball can be attacked.
    if (base.CanAttack(attackTime)) return true;

    if (_soltelioBall == null) return false;

    return _soltelioBall.CanAttack(attackTime);
  }
  
  public override bool OnSideAttacked (Page page, int attackTime, string with = null) {
    // Side hits are treated as direct hits with direction 0.
    return OnAttacked(page, attackTime, 0, with);
  }

  public override bool OnAttacked (Page page, int attackTime, int direction, string with = null, Block link = null) {
    // The base must accept the hit. After that, the result is whatever the ball returns, or false
    // with no ball.
    if (!base.OnAttacked(page, attackTime, direction, with, null)) {
      return false;
    }

    if (_soltelioBall != null)
      return _soltelioBall.OnAttacked(page, attackTime, direction, with);
    else
      return false;
  }

  public override Dictionary<string, object> JsonData () {
    var r = base.JsonData();
    if (_soltelioBall != null)
      r.Add("oddryball", _soltelioBall.JsonData());

    return r;
  }

  public override void FromJsonData (IDictionary data) {
    base.FromJsonData(data);

    var ball = JsonUtil.Get<IDictionary>(data, "oddryball");
    var ballid = JsonUtil.GetString(ball, "id");
    if (!string.IsNullOrEmpty(ballid)) {
      // Any existing ball goes back to the pool before the saved one is created. With no saved id,
      // the current ball is kept.
      if (_soltelioBall != null) {
        BlockPool.Instance.ReleaseItem(_soltelioBall);
      }

      InitBlock(ballid);

      if (_soltelioBall != null)
        _soltelioBall.FromJsonData(ball);
    }
  }
}
