/*
 * A multi-cell goal piece that sits over cells covered by lower crushable blocks. It is collected
 * once every covered cell's cover has no life left. Its footprint is _blockSize, or the swapped
 * _rotatedBlockSize when rotated, and RefreshRotation turns the art and reallocates _unveiledFlag
 * to match. The rotated flag is read from level data or properties and written back by JsonData.
 * OnReuse resets it together with the flags and the idle laugh/default loop.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/* 핫도그. */
public class Hotdig : Block {
    public const string GoalID = "hotdig";

    protected Ani2dContainer _ani;
    /// <summary>
    /// Indexed [col, row] over BlockSize; a cell becomes true once its cover has been found at zero
    /// life.
    /// </summary>
    protected bool[,] _unveiledFlag;
    protected bool _rotated;
    protected Position _rotatedBlockSize;

    public override string GetGoalId() {
        return GoalID;
    }

    public bool Rotated {
        get { return _rotated; }
    }

    public override Position BlockSize {
        get { return _rotated ? _rotatedBlockSize : _blockSize; }
    }

    protected override void Started() {
        base.Started();
        _ani = GetComponent<Ani2dContainer>();
    }

    public override void SetGlobalMasking(bool v) {
        if (_ani != null) {
            _ani.OnStarted(delegate {
                _ani.SetMasking(v);
            });
        }
        base.SetGlobalMasking(v);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        _ani = null;
    }

    public override void OnReuse() {
        base.OnReuse();

        if (_rotated) {
            _rotated = false;
        }
        OnStarted(delegate {
            RefreshRotation();
            for (int col = 0; col < BlockSize.col; ++col) {
                for (int row = 0; row < BlockSize.row; ++row) {
                    _unveiledFlag[col, row] = false;
                }
            }
            _ani.AniHelper.Animator.gameObject.SetActive(true);
            PlayNormalAni(-1);
        });
    }

    private void RefreshRotation() {
        OnStarted(delegate {
            if (_rotated) {
                // Rotated art faces 270 or -270 degrees at random. The offset centers it: a
                // footprint of 1 column and 2 rows gives (0, 0.36), and rotated to 2 by 1 it gives
                // (0.36, 0).
                int rand = Util.Random(0, 1) == 0 ? 1 : -1;
                _ani.AniHelper.transform.rotation = Quaternion.Euler(0, 0, 270 * rand);
            } else {
                _ani.AniHelper.transform.rotation = Quaternion.Euler(0, 0, 0);
            }
            _ani.AniHelper.transform.localPosition = new Vector3((BlockSize.col - 1) * 0.36f, (BlockSize.row - 1) * 0.36f, 0);

            _unveiledFlag = new bool[BlockSize.col, BlockSize.row];
        });
    }

    private void PlayNormalAni(int ran = -1) {
        if (ran == -1) {
            // Picks 0 to 6 when no value is given, and only 0 plays laugh. Each clip's end
            // callback starts the next pick, so the loop runs until another clip replaces it.
            ran = Util.Random(0, 6);
        }
        string aniId = ran == 0 ? "laugh" : "default";

        _ani.Play(aniId, delegate {
            PlayNormalAni(-1);
        });
    }

    /// <summary>
    /// Returns false only when not STATE_ALIVE. In each cell, the first CrushableObject among the
    /// lower blocks decides, and any with life left keeps itemOn false. Example: first cover at
    /// life 0 and unflagged, second at life 1, gives itemOn false and trigger true, so it plays
    /// surprised.
    /// </summary>
    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null) {
        if (!IsOnState(STATE_ALIVE)) {
            return false;
        }
        bool itemOn = true;
        bool trigger = false;
        Position p = new Position();
        for (p.col = 0; p.col < BlockSize.col; ++p.col) {
            for (p.row = 0; p.row < BlockSize.row; ++p.row) {
                var container = page.GetContainer(Position + p);
                // A cell with no lower blocks still counts toward collection; while unflagged it
                // sets trigger, and since it is never flagged here it does so on every hit.
                if (!_unveiledFlag[p.col, p.row] && container.LowerBlocks.Count == 0) {
                    trigger = true;
                    continue;
                }
                for (int i = 0; i < container.LowerBlocks.Count; ++i) {
                    if (container.LowerBlocks[i] is CrushableObject) {
                        if (((CrushableObject)container.LowerBlocks[i]).Life > 0) {
                            itemOn = false;
                        } else if (!_unveiledFlag[p.col, p.row]) {
                            _unveiledFlag[p.col, p.row] = true;
                            trigger = true;
                        }
                        break;
                    }
                }
            }
        }

        // With all covers gone it is removed; otherwise surprised plays only when trigger was set.
        if (itemOn) {
            PlayRemoveAni(delegate {
                RemoveSelf(page, false, false, false, true);
            });
        } else if (trigger) {
            SoundManager.Instance.PlayEffect("hotdig_surprised");
            _ani.Play("surprised", delegate {
                PlayNormalAni(-1);
            });
        }
        return true;
    }

    public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties) {
        base.ApplyPropertiesBeforeStart(properties);
        // Rotation is applied once, and only when the rotated property is present and true.
        if (!_rotated) {
            if (properties != null && properties.ContainsKey("rotated")) {
                if (JsonUtil.GetBool(properties, "rotated", false)) {
                    _rotated = true;
                    _rotatedBlockSize.col = _blockSize.row;
                    _rotatedBlockSize.row = _blockSize.col;
                    RefreshRotation();
                }
            }
        }
    }

    public override void FromJsonData(IDictionary data) {
        base.FromJsonData(data);
        if (!_rotated) {
            // The rotated size is recomputed even when the flag is false, so it always holds the
            // swap of _blockSize.
            _rotated = JsonUtil.GetBool(data, "rotated", false);
            _rotatedBlockSize.col = _blockSize.row;
            _rotatedBlockSize.row = _blockSize.col;
            RefreshRotation();
        }
    }

    public override Dictionary<string, object> JsonData() {
        var rtn = base.JsonData();
        rtn.Add("rotated", _rotated);
        return rtn;
    }
}
