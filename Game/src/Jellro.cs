/*
 * A jelly monster that supplies Jellrot with its asset ids, animation names and sprites, and runs
 * an eye overlay that follows its life. The sprite tables are built from fixed paths once in
 * InitSprites and shared by all instances. SetEye takes the eye from BlockPool, and PlayNormalAni
 * keeps it idling. OnReuse and OnChangedLife hide it or bring it back: it is hidden at one life
 * and returns with a spread clip when life is back at DefaultLife.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

/* 젤로. */
public class Jellro : Jellrot {
    public const string ID = "jellro";
    public const string GoalID = "jellro";

    private static CryptInt _score = new CryptInt(300);

    /// <summary>
    /// Index 0 of both tables is the same image; GetSingleSprite and GetGroupSprite index them with
    /// the where value from the base class, 0 to 8.
    /// </summary>
    private static string[] SinglePath = new string[9];
    private static string[] GroupPath = new string[9];

    static Jellro() {
        SinglePath[0] = "img/ingame/block/mon/jellro/jello_01";
        SinglePath[1] = "img/ingame/block/mon/jellro/jello_02";
        SinglePath[2] = "img/ingame/block/mon/jellro/jello_03";
        SinglePath[3] = "img/ingame/block/mon/jellro/jello_04";
        SinglePath[4] = "img/ingame/block/mon/jellro/jello_05";
        SinglePath[5] = "img/ingame/block/mon/jellro/jello_06";
        SinglePath[6] = "img/ingame/block/mon/jellro/jello_07";
        SinglePath[7] = "img/ingame/block/mon/jellro/jello_08";
        SinglePath[8] = "img/ingame/block/mon/jellro/jello_09";

        GroupPath[0] = "img/ingame/block/mon/jellro/jello_01";
        GroupPath[1] = "img/ingame/block/mon/jellro/jello_10";
        GroupPath[2] = "img/ingame/block/mon/jellro/jello_11";
        GroupPath[3] = "img/ingame/block/mon/jellro/jello_12";
        GroupPath[4] = "img/ingame/block/mon/jellro/jello_13";
        GroupPath[5] = "img/ingame/block/mon/jellro/jello_14";
        GroupPath[6] = "img/ingame/block/mon/jellro/jello_15";
        GroupPath[7] = "img/ingame/block/mon/jellro/jello_16";
        GroupPath[8] = "img/ingame/block/mon/jellro/jello_17";
    }

    private static Sprite[] SingleSprites;
    private static Sprite[] GroupSprites;

    /// <summary>
    /// Pending delayed restart of the idle clip; every path that stops or hides the eye kills it
    /// first.
    /// </summary>
    private Tween _normalAniTween;
    /// <summary>
    /// Set after a default clip so that the next pick plays the reset clip.
    /// </summary>
    private bool _nextDefaultAni;

    private SpriteRenderer[] Renderers = new SpriteRenderer[9];
    private SpriteRenderer[] JointRenderers = new SpriteRenderer[4];

    public override int Score {
        // Scaled by InitLife over DefaultLife and rounded to tens: at a ratio of 2/3, 300 gives
        // 200 / 10 = 20, so 200.
        get { return Mathf.RoundToInt(_score.Get() * ((float)InitLife / DefaultLife) / 10) * 10; }
    }

    protected override string JointId {
        get { return "jellro_joint"; }
    }
    protected override string RemoveEffectId {
        get { return "jellro_die01"; }
    }
    public override string AniId {
        get { return "jellro_ani"; }
    }

    public override string SpreadAniLeft {
        get { return "jellro_spread_l"; }
    }
    public override string SpreadAniRight {
        get { return "jellro_spread_r"; }
    }
    public override string SpreadAniTop {
        get { return "jellro_spread_t"; }
    }
    public override string SpreadAniBottom {
        get { return "jellro_spread_b"; }
    }

    protected override void InitSprites() {
        // Loaded on the first call only; later instances reuse the static arrays.
        if (SingleSprites != null) {
            return;
        }
        SingleSprites = new Sprite[9];
        GroupSprites = new Sprite[9];

        for (int i = 0; i < SinglePath.Length; ++i) {
            SingleSprites[i] = Common.Instance.LoadResource<Sprite>(SinglePath[i]);
        }

        for (int i = 0; i < GroupPath.Length; ++i) {
            GroupSprites[i] = Common.Instance.LoadResource<Sprite>(GroupPath[i]);
        }
    }

    protected override Sprite GetGroupSprite(int where) {
        return GroupSprites[where];
    }

    protected override Sprite GetSingleSprite(int where) {
        return SingleSprites[where];
    }

    protected override void SetEye() {
        // Masking waits for the eye to start, and at one life the eye is hidden right away.
        _eye = BlockPool.Instance.GetItem<AnimationEventListener>("jellro_eye", new Vector3(0.005f, 0.015f, -0.002f), transform);
        _eye.OnStarted(delegate {
            GameManager.SetMasking(_eye.transform, true);
            if (Life == 1) {
                _eye.gameObject.SetActive(false);
            }
        });
    }

    protected override void PlayNormalAni() {
        if (_normalAniTween != null) {
            _normalAniTween.Kill();
            _normalAniTween = null;
        }
        // Picks 0 to 30: 0, 1 and 2 choose one of three default eye clips unless the last pick was
        // one of them. Any other case plays reset and also schedules another call after 0.5 to 3
        // s. Each clip's end calls this again through the eye listener.
        int ran = Util.Random(0, 30);
        string aniName = "jellro_eye_reset";
        if (!_nextDefaultAni && ran == 0) {
            aniName = "jellro_eye_default01";
            _nextDefaultAni = true;
        } else if (!_nextDefaultAni && ran == 1) {
            aniName = "jellro_eye_default02";
            _nextDefaultAni = true;
        } else if (!_nextDefaultAni && ran == 2) {
            aniName = "jellro_eye_default03";
            _nextDefaultAni = true;
        } else {
            _nextDefaultAni = false;
            _normalAniTween = DOVirtual.DelayedCall(Util.Random(0.5f, 3.0f), delegate {
                _normalAniTween = null;
                PlayNormalAni();
            }, false).SetTarget(transform);
        }
        _eye.OnStarted(delegate {
            _eye.SetListener(delegate {
                _eye.ClearListener();
                PlayNormalAni();
            });
            _eye.AniHelper.Play(aniName, 0);
        });
    }

    public override void OnReuse() {
        base.OnReuse();
        // A reused jelly whose life is not DefaultLife stops the idle loop and hides the eye.
        if (Life != DefaultLife) {
            if (_normalAniTween != null) {
                _normalAniTween.Kill();
                _normalAniTween = null;
            }
            _eye.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Attacked down to one life: plays the eye removal clip, hides the eye when it ends and shows
    /// the die effect for 1.2 s. Restored to DefaultLife without an attack: shows the eye, plays
    /// the spread clip and resumes idling. Other changes without an attack hide the eye.
    /// </summary>
    public override void OnChangedLife(bool attacked) {
        base.OnChangedLife(attacked);
        if (attacked && Life == 1) {
            SoundManager.Instance.PlayEffect("jellrot_die");
            if (_normalAniTween != null) {
                _normalAniTween.Kill();
                _normalAniTween = null;
            }
            _eye.SetListener(delegate {
                _eye.ClearListener();
                _eye.gameObject.SetActive(false);
            });
            _eye.AniHelper.Play("jellro_remove_eye", 0);
            var effect = EffectPool.Instance.GetItem<Transform>("jellro_die02", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
            DOVirtual.DelayedCall(1.2f, delegate {
                EffectPool.Instance.ReleaseItem(effect);
            }, false).SetTarget(effect.transform);
        } else if (!attacked && Life == DefaultLife) {
            _eye.gameObject.SetActive(true);
            _eye.OnStarted(delegate {
                if (_normalAniTween != null) {
                    _normalAniTween.Kill();
                    _normalAniTween = null;
                }
                _eye.SetListener(delegate {
                    _eye.ClearListener();
                    PlayNormalAni();
                });
                _eye.AniHelper.Play("jellro_spread_eye", 0);
            });
        } else if (!attacked && Life != DefaultLife) {
            if (_normalAniTween != null) {
                _normalAniTween.Kill();
                _normalAniTween = null;
            }
            _eye.gameObject.SetActive(false);
        }
    }
}
