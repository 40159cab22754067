/*
 * Plays the end-of-level reward sequence. Started loads the localized goal text, sets up the
 * coin-collect effects and computes screen-based positions. When the goal animation sends its
 * "start" event, a character animator rises, the text hides and coins burst out before flying
 * along a path to the counter. Each arrival adds to the running reward and raises
 * Game_ChangedReward. End then hides the animator and raises Game_EndGetReward with the total.
 * ShowSoltelio runs fireworks and a final jump, then calls the caller's callback. AniCount tracks
 * coins still in flight. Update lets a double click raise Time.timeScale until the sequence
 * finishes.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using System.Collections.Generic;

public class GameEnding : MonoBehaviourEx
{
    /// <summary>
    /// Maps MultiLang.Current to the goal text sprite path. Started falls back to the "default"
    /// entry for any language not listed.
    /// </summary>
    private static Dictionary<string, string> _spriteMap = new Dictionary<string, string>();
    static GameEnding()
    {
        _spriteMap.Add("default", "ui/ingame/text_goal01_default");
        _spriteMap.Add("korean", "ui/ingame/text_goal01_kor");
        _spriteMap.Add("spanish", "ui/ingame/text_goal01_spa");
        _spriteMap.Add("russian", "ui/ingame/text_goal01_rus");
        _spriteMap.Add("japanese", "ui/ingame/text_goal01_jap");
        _spriteMap.Add("chinese", "ui/ingame/text_goal01_chi");
        _spriteMap.Add("french", "ui/ingame/text_goal01_fra");
        _spriteMap.Add("italian", "ui/ingame/text_goal01_ita");
        _spriteMap.Add("german", "ui/ingame/text_goal01_ger");
    }

    private List<ParticleSystem> _holeEffects = new List<ParticleSystem>();
    private AnimationEventListener _goalComplete;
    private Animator _soltelio;
    private Vector3 _soltelioPosition, _soltelioStartPosition, _soltelioJumpStartPosition;
    private Vector3 _coinPosition0, _coinPosition1;
    /// <summary>
    /// Added to the Y of the animator's local position and of the coin and rest positions, so the
    /// whole sequence can be shifted up by one value.
    /// </summary>
    public float BottomMargin;
    private Tween _holeDeleteTween;
    private float _reward;

    public bool HardLevel = false;
    /// <summary>
    /// True while any coin is bursting out or flying to the counter. AddReward and InhaleCoin raise
    /// AniCount, and it drops only when a burst ends or a path completes.
    /// </summary>
    public bool CoinAnimating
    {
        get { return this.AniCount > 0; }
    }
    public int AniCount;

    
    /// <summary>
    /// If set when the text hides, it is invoked once every burst delay has passed, plus one
    /// second.
    /// </summary>
    public UnityEngine.Events.UnityAction HidedTextCallback;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        _goalComplete = null;
        _soltelio = null;
        this.HidedTextCallback = null;
        _holeEffects = null;
        _holeDeleteTween = null;
    }

    protected override void Started()
    {
        base.Started();

        // Clears the counters first, because later coin and click callbacks read and change them.
        this.AniCount = 0;

        _reward = 0;
        _fastStep = 0;

        Sprite sprite;
        // An unlisted language gets the default sprite instead of failing on a missing key.
        if (_spriteMap.ContainsKey(MultiLang.Current))
        {
            sprite = Common.Instance.LoadResource<Sprite>(_spriteMap[MultiLang.Current]);
        }
        else
        {
            sprite = Common.Instance.LoadResource<Sprite>(_spriteMap["default"]);
        }
        TransformUtil.FindComponent<SpriteRenderer>(transform, "goalComplete/txt").sprite = sprite;
        TransformUtil.FindComponent<SpriteRenderer>(transform, "goalComplete/txt/txt2").sprite = sprite;

        // The two arrival effects start inactive. InhaleCoin turns them on each time a coin lands.
        _holeEffects.Add(TransformUtil.FindComponent<ParticleSystem>(transform, "soltelio/ending_coin_collect/light"));
        _holeEffects.Add(TransformUtil.FindComponent<ParticleSystem>(transform, "soltelio/ending_coin_collect/particles"));
        for (int i = 0; i < _holeEffects.Count; i++)
        {
            _holeEffects[i].gameObject.SetActive(false);
        }

        _goalComplete = TransformUtil.FindComponent<AnimationEventListener>(transform, "goalComplete");

        _soltelio = TransformUtil.FindComponent<Animator>(transform, "soltelio");
        _soltelio.transform.localPosition += new Vector3(0, BottomMargin, 0);

        // On screens where Util.IsRatio34 is true, the whole object is scaled evenly by the
        // width-to-height scale ratio. The positions computed below use the transform after that
        // change.
        if(Util.IsRatio34())
        {
             transform.localScale = new Vector3(Util.GetScaleByWidth() / Util.GetScaleByHeight(), Util.GetScaleByWidth() / Util.GetScaleByHeight(), 1f);
             
        }
        
        float scale = Util.GetScale();
        // Screen points scaled by Util.GetScale are turned into this transform's local space.
        // _coinPosition1 is where flying coins end, and _coinPosition0 is a point offset from it
        // that the path passes through first.
        _coinPosition1 = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3(240 * scale, 100 * scale))) + new Vector3(0, BottomMargin, 0);
        _coinPosition0 = _coinPosition1 + TransformUtil.RotatePointAroundPivot(new Vector3(1.2f, 0, 0), Vector3.zero, 55) + new Vector3(0, BottomMargin, 0);
        _soltelioPosition = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3(190 * scale, 105.5f * scale))) + new Vector3(0, BottomMargin, 0);

        
        SoundManager.Instance.PlayEffect("bgm_game_succese1");

        // The goal animation drives the sequence. The "start" event shows the animator, eases it
        // up to its rest height, and hides the text 0.1 s later.
        _goalComplete.SetListener((AnimationEvent e) =>
        {
            if (e.stringParameter == "start")
            {
                _soltelio.gameObject.SetActive(true);
                _soltelio.transform.DOLocalMoveY(_soltelioPosition.y, 0.7f).SetEase(Ease.OutBack);
                DOVirtual.DelayedCall(0.1f, () =>
                {
                    HideText();
                }).SetTarget(transform);
                // Removes the listener so a repeated "start" event cannot spawn a second round of
                // coins.
                _goalComplete.ClearListener();
            }
        });

        
        // The animator starts below the screen. _soltelioJumpStartPosition, also below the screen
        // and centred horizontally, is where fireworks and the final jump begin.
        _soltelioStartPosition = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3(190 * scale, -139.5f * scale)));
        _soltelioJumpStartPosition = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(new Vector3(Screen.width * .5f, -100 * scale)));
        _soltelio.transform.localPosition = _soltelioStartPosition;
        _soltelio.gameObject.SetActive(false);

    }

    
    private void HideText()
    {
        _goalComplete.transform.Find("txt").gameObject.SetActive(false);

        // Half the configured amount, rounded down, is spawned as coins, each worth an equal share
        // of the full amount. For 10 that gives 5 coins worth 2 each; for 7 it gives 3 coins worth
        // 7/3 each, so the shares still add up to the amount.
        int angle = HardLevel ? Config.Reward.CoinHard : Config.Reward.Coin;
        int coin = angle / 2;
        float reward = (float)angle / coin;
        for (int i = 0; i < coin; i++)
        {
            // Bursts are staggered by 0.008 s per coin.
            AddReward(i * 0.008f, reward);
        }

        SoundManager.Instance.PlayEffect("ending_coin");

        if (this.HidedTextCallback != null)
        {
            // Waits one second more than 0.008 s per unit of the amount. For 10 that is 1.08 s,
            // which is past the last coin's burst delay.
            DOVirtual.DelayedCall(angle * 0.008f + 1.0f, () =>
            {
                this.HidedTextCallback();

            }).SetTarget(transform);
        }

        // Passes the animator's rest position converted to world space with the event.
        EventManager.TriggerEvent(EventName.Game_StartGetReward, _soltelio.transform.parent.TransformPoint(_soltelioPosition));
    }

    private void AddReward(float delay, float perCoin)
    {
        // Counted at scheduling time, so CoinAnimating is already true before the delayed burst
        // spawns the coin.
        this.AniCount++;

        DOVirtual.DelayedCall(delay, () =>
        {
            Transform coin = UIEffectPool.Instance.GetItem<Transform>("coin", new Vector3(0, 0, 0.015f),
                this.transform);
            UIEffectPool.ResetCoin(coin);

            // Each coin flies to a random point 0.5–1.3 units from the centre at a random angle.
            // It overshoots in scale to 1.3 and then settles at 1.
            Vector3 position = TransformUtil.RotatePointAroundPivot(new Vector3(Util.Random(0.5f, 1.3f), 0, 0), Vector3.zero, Util.Random(0, 360));
            float time = Util.Random(0.4f, 0.45f);

            coin.localScale = new Vector3(0.6f, 0.6f, 1);
            coin.DOScale(new Vector3(1.3f, 1.3f, 1.0f), time - 0.1f).SetEase(Ease.OutSine).OnComplete(() =>
            {
                coin.DOScale(Vector3.one, 0.07f).SetEase(Ease.OutSine);
            });

            coin.DOLocalMove(position, time).SetEase(Ease.OutQuint).OnComplete(() =>
            {
                DOVirtual.DelayedCall(0.2f, () =>
                {
                    // The count drops just before InhaleCoin raises it again in the same callback,
                    // so the coin stays counted without a gap.
                    this.AniCount--;
                    this.InhaleCoin(coin, perCoin);

                }).SetTarget(transform);
            });
        }).SetTarget(transform);

    }

    public void InhaleCoin(Transform t, float coinValue, bool changeParent = false, float delay = 0)
    {
        AniCount++;
        if (changeParent)
        {
            // Moving under this transform keeps the coin's world position, so it starts its path
            // from where it already was.
            Vector3 worldPosition = t.parent.TransformPoint(t.localPosition);
            t.SetParent(transform);
            t.localPosition = transform.InverseTransformPoint(worldPosition);
        }

        TweenCallback callback = () =>
        {
            Vector3[] pathArray = new Vector3[] { _coinPosition0, _coinPosition1 };
            float duration = Util.Random(0.8f, 0.9f);
            var renderer = t.GetComponent<SpriteRenderer>();
            // The coin follows a curved path through both coin positions. On completion its tweens
            // are killed and it goes back to the pool.
            t.DOLocalPath(pathArray, duration, PathType.CatmullRom, PathMode.TopDown2D, 10).SetEase(Ease.InCubic).OnComplete(() =>
            {
                this.AniCount--;
                t.DOKill();
                renderer.DOKill();

                UIEffectPool.Instance.ReleaseItem(t);
            });

            // The reward is credited 0.08 s before the path ends. It adds coinValue, raises the
            // running total, and replays the arrival effects.
            DOVirtual.DelayedCall(duration - 0.08f, () =>
            {
                SoundManager.Instance.PlayEffect("increase_coin");
                this._reward += coinValue;
                EventManager.TriggerEvent(EventName.Game_ChangedReward, this._reward);
                // Each arrival cancels the pending hide, so the effects stay on until 0.4 s after
                // the last coin lands.
                if (this._holeDeleteTween != null)
                {
                    this._holeDeleteTween.Kill();
                }
                for (int i = 0; i < _holeEffects.Count; i++)
                {
                    _holeEffects[i].gameObject.SetActive(true);
                    _holeEffects[i].Stop();
                    _holeEffects[i].Play();
                }
                this._holeDeleteTween = DOVirtual.DelayedCall(0.4f, () =>
                {
                    for (int i = 0; i < _holeEffects.Count; i++)
                    {
                        _holeEffects[i].gameObject.SetActive(false);
                    }
                }).SetTarget(transform);
            }).SetTarget(transform);

            // The fade ends exactly when the path ends.
            renderer.DOFade(0, 0.1f).SetDelay(duration - 0.1f);

            t.DOScale(new Vector3(1.4f, 1.4f, 1f), 0.3f).OnComplete(() =>
            {
                t.DOScale(Vector3.one, 0.3f);
            });
        };

        // A positive delay defers the whole flight; zero or less starts it at once.
        if (delay > 0)
        {
            DOVirtual.DelayedCall(delay, callback).SetTarget(transform);
        }
        else
        {
            callback();
        }
    }

    public void End(UnityAction cb)
    {
        // The animator plays its hide animation and sinks back to its start position. Only after
        // that do the reward total event (0.4 s) and the final show (2 s) follow.
        _soltelio.Play("soltelio_hide");
        GameManager.ShowDimmed(0.15f, 0.5f, 0.2f);
        _soltelio.transform.DOLocalMove(_soltelioStartPosition, 0.7f).SetEase(Ease.InBack).OnComplete(() =>
        {
            _soltelio.gameObject.SetActive(false);
            DOVirtual.DelayedCall(0.4f, () =>
            {
                EventManager.TriggerEvent(EventName.Game_EndGetReward, _reward);
            }).SetTarget(transform);

            DOVirtual.DelayedCall(2.0f, () =>
            {
                ShowSoltelio(cb);
            }).SetTarget(transform);

        });
    }

    int _fastStep;
    private static string[] _soltelioSound = new string[]
    {
        "soltelio_happy1",
        "soltelio_happy2",
        "soltelio_happy3",
        "soltelio_happy4",
        "soltelio_happy5"
    };

    /// <summary>
    /// After the delay, a trail flies from the jump start to the given x and a random height of
    /// 1.2–2.7. When the trail is destroyed, a firework is spawned at that point.
    /// </summary>
    private void Firework(float x, float delay)
    {
        DOVirtual.DelayedCall(delay, () =>
        {
            var from = new Vector3(_soltelioJumpStartPosition.x, this._soltelioJumpStartPosition.y, 0.12f);
            var to = new Vector3(x, Util.Random(1.2f, 2.7f), 0.12f);
            Common.Instance.InstantiateResourceAsync<Transform>("prefabs/ingame/ending/firework_trail", (trail) =>
            {
                SoundManager.Instance.PlayEffect("firework_tail");
                trail.localPosition = from;
                trail.DOLocalMove(to, Util.Random(0.55f, 0.70f)).OnComplete(() =>
                {
                    TransformUtil.Destroy(trail);
                    Common.Instance.InstantiateResourceAsync<Transform>("prefabs/ingame/ending/firework", (fire) =>
                    {
                        SoundManager.Instance.PlayEffect("fireworks");
                        fire.localPosition = to;
                    }, transform);
                });
            }, transform);
        }).SetTarget(transform);
    }

    private void ShowSoltelio(UnityAction cb)
    {
        // Five fireworks with staggered delays: one on the left, one near the centre, one on the
        // right and two anywhere in between.
        this.Firework(-Util.Random(1.1f, 2.2f) - 1.1f, Util.Random(0.1f, 0.2f));
        this.Firework(Util.Random(0.0f, 2.2f) - 1.1f, Util.Random(0.4f, 0.6f));
        this.Firework(Util.Random(1.1f, 2.2f) + 1.1f, Util.Random(0.2f, 0.4f));
        this.Firework(Util.Random(0.0f, 4.4f) - 2.2f, Util.Random(0.5f, 0.7f));
        this.Firework(Util.Random(0.0f, 4.4f) - 2.2f, Util.Random(0.5f, 0.7f));

        Common.Instance.InstantiateResourceAsync<Transform>("prefabs/ingame/ending/ending_final", (soltelio) =>
          {
              // The prefab loads asynchronously, so the callback stops if this component has
              // already died.
              if (this.IsDead)
              {
                  return;
              }
              SoundManager.Instance.FadeMusic(0, 0.2f);
              SoundManager.Instance.PlayEffect("bgm_game_succese2");
              soltelio.localPosition = _soltelioJumpStartPosition;
              soltelio.DOLocalMove(new Vector3(0, 1.7f, 0), 0.6f).OnComplete(
                delegate
                {
                    // The sound is picked at random from the list. Below level 10 the upper bound
                    // is one lower, which keeps the later entries out of reach.
                    SoundManager.Instance.PlayEffect(_soltelioSound[Util.Random(0, _soltelioSound.Length - ((UserInfo.Instance.Level < 10) ? 2 : 1))]);
                    soltelio.DOLocalMove(_soltelioJumpStartPosition, 0.8f).SetEase(Ease.InQuint).OnComplete(() =>
                    {
                        soltelio.gameObject.SetActive(false);

                        DOVirtual.DelayedCall(0.75f, () =>
                        {
                            // Raising _fastStep stops Update from speeding things up again.
                            // Time.timeScale is reset before cb runs, so a double-click speed-up
                            // ends here.
                            this._fastStep++;
                            Time.timeScale = 1;
                            cb();

                        }).SetTarget(transform);
                    });
                }).SetDelay(0.1f).SetEase(Ease.OutQuint);


          }, transform);
    }

    float _lastClickTime;
    /// <summary>
    /// Two clicks within 0.4 s set Time.timeScale to 1.6 once. After that, and after the sequence
    /// ends, _fastStep is nonzero and clicks are ignored.
    /// </summary>
    void Update()
    {
        if (_fastStep != 0 || !Input.GetMouseButtonDown(0))
        {
            return;
        }

        if (Time.time - _lastClickTime < 0.4f)
        {
            Time.timeScale = 1.6f;
            _fastStep++;
            return;
        }

        _lastClickTime = Time.time;
    }
}
