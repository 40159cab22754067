/*
 * Shows an end-of-run results popup. Init stores the score, total and best values, and once the
 * popup has started it resets every display and spins the two background images. Both that setup
 * and the opening transition must finish before a chained sequence runs: it pops in the score
 * group, then the level-bonus group, then reveals the buttons, and stamps a new-best badge if the
 * total beats the best. While the sequence runs, Update keeps the total and best displays in step
 * with the animating numbers. The share button captures the screen to a PNG and passes it to the
 * native share call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Facebook.Unity;
using UnityEngine.Events;

public class WtResultsPopup : BasePopup
{
    RectTransform _be0;
    RectTransform _be1;
    Image _bestStamp;
    Vector2 _bestStampPosition;
    ImageText _totalScore;
    RectTransform _scoreGroup;
    ImageText _score;
    RectTransform _lvBonusGroup;
    ImageText _lvBonus;
    ImageText _bestScore;
    ButtonHelper _btnOK;
    ButtonHelper _btnShare;

    bool _passBest;
    bool _startedAni;
    /// <summary>
    /// Total passed to Init; the level bonus shown is this minus _scoreVal.
    /// </summary>
    int _totaVal;
    int _scoreVal;
    int _bestVal;
    /// <summary>
    /// Counts the two readiness signals, Init's started callback and OnTransitionCompleted, and the
    /// score sequence starts only when it reaches 2; OnReuse sets it back to 0.
    /// </summary>
    int _showFlag;

    protected override void Started()
    {
        base.Started();

        _be0 = TransformUtil.FindRectTransform(this.transform, "be0");
        _be1 = TransformUtil.FindRectTransform(this.transform, "be1");
        _bestStamp = TransformUtil.FindComponent<Image>(
            transform,
            "bg/newStamp"
        );
        // Kept so OnEndedScoreAni can restore or offset the stamp from its authored spot on every
        // showing.
        _bestStampPosition = _bestStamp.GetComponent<RectTransform>().anchoredPosition;
        _bestStamp.gameObject.SetActive(false);
        _totalScore = TransformUtil.FindComponent<ImageText>(
            this.transform,
            "bg/scoreTotal"
        );
        _scoreGroup = TransformUtil.FindRectTransform(
            this.transform,
            "bg/score"
        );
        _score = TransformUtil.FindComponent<ImageText>(
            _scoreGroup,
            "score"
        );
        _lvBonusGroup = TransformUtil.FindRectTransform(
            this.transform,
            "bg/lvBonus"
        );
        _lvBonus = TransformUtil.FindComponent<ImageText>(
            _lvBonusGroup,
            "scoreBonus"
        );
        _bestScore = TransformUtil.FindComponent<ImageText>(
            this.transform,
            "bg/scoreBest"
        );

        _btnOK = TransformUtil.FindComponent<ButtonHelper>(this.transform, "bg/btnOK");
        _btnOK.gameObject.SetActive(false);
        // The buttons stay hidden until OnEndedScoreAni shows them at the end of the score
        // sequence.
        _btnOK.OnClicked = OnClickedClose;

        _btnShare = TransformUtil.FindComponent<ButtonHelper>(this.transform, "bg/btnShare");
        _btnShare.gameObject.SetActive(false);
        _btnShare.OnClicked = OnClickedShare;

        SoundManager.Instance.PlayEffect("dailybonus_enter");
    }

    /// <summary>
    /// Grows linearly up to 1.2 s below 5000, then adds up to 0.8 s more, capped: 2500 gives 0.6 s,
    /// 10000 gives 1.2 + 0.4 = 1.6 s, and 20000 or more gives 2.0 s.
    /// </summary>
    public static float GetScoreDuration(int score)
    {
        if (score == 0)
        {
            return 0.0f;
        }
        else if (score < 5000)
        {
            return 1.2f * ((float)score / 5000.0f);
        }

        return 1.2f + Mathf.Min(((float)score / 20000.0f) * 0.8f, 0.8f);
    }

    void ShowScore(int score, UnityAction cb)
    {
        _scoreGroup.gameObject.SetActive(true);
        // Starts from zero x/y scale so the OutBack tween grows the group from nothing; cb fires
        // after the 0.2 s delay plus 0.4 s, at about 0.6 s.
        _scoreGroup.localScale = new Vector3(0.0f, 0.0f, 1f);
        _scoreGroup.DOScale(Vector3.one, 0.4f).SetDelay(0.2f).SetEase(Ease.OutBack).OnComplete(() =>
        {
            cb();  
        });

        // Sets the number at 0.3 s, partway through the pop; SetTarget ties the delayed call to
        // the popup's transform as its tween target.
        DOVirtual.DelayedCall(0.3f, () =>
        {
            _score.CurrentNumber = score;
            SoundManager.Instance.PlayEffect("item_combi");
        }).SetTarget(transform);
    }

    /// <summary>
    /// Same pop-in and timing as ShowScore, applied to the level-bonus group.
    /// </summary>
    void ShowLvBonus(int score, UnityAction cb)
    {
        _lvBonusGroup.gameObject.SetActive(true);
        _lvBonusGroup.localScale = new Vector3(0f, 0f, 1f);
        _lvBonusGroup.DOScale(Vector3.one, 0.4f).SetDelay(0.2f).SetEase(Ease.OutBack).OnComplete(() =>
        {
            cb();
        });

        DOVirtual.DelayedCall(0.3f, () =>
        {
            _lvBonus.CurrentNumber = score;
            SoundManager.Instance.PlayEffect("item_combi");
        }).SetTarget(transform);
    }

    /// <summary>
    /// Final step of the sequence: shows close, OK and share, and stamps only when total is
    /// strictly greater than best, so an equal total gets no badge.
    /// </summary>
    void OnEndedScoreAni(int total, int best)
    {
        _btnClose.gameObject.SetActive(true);
        _btnClose.SetAutoDisable(1, true);
        _btnOK.gameObject.SetActive(true);
        _btnOK.SetAutoDisable(1, true);
        _btnShare.gameObject.SetActive(true);

        if(total > best)
        {
            _bestStamp.gameObject.SetActive(true);
            RectTransform stampTrans = _bestStamp.GetComponent<RectTransform>();
            // Totals above 1,000,000 shift the stamp 6 units left; otherwise the stored position
            // is restored, undoing any shift from an earlier showing.
            if (total > 1000000)
            {
                stampTrans.anchoredPosition = new Vector2(_bestStampPosition.x - 6.0f, _bestStampPosition.y);
            }
            else
            {
                stampTrans.anchoredPosition = _bestStampPosition;
            }

            // Alpha is zeroed so the 0.3 s fade runs while the stamp shrinks from 5x to 1x, then
            // overshoots to 1.2x and bounces back, and the whole popup gets a punch.
            Color color = _bestStamp.color;
            color.a = 0.0f;
            _bestStamp.color = color;
            _bestStamp.DOFade(1.0f, 0.3f);

            DOVirtual.DelayedCall(0.05f, () =>
            {
                SoundManager.Instance.PlayEffect("ltoffer_stamp");
            }).SetTarget(transform);

            transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0.0f), 0.3f, 10, 1.0f).SetDelay(0.1f);
            stampTrans.localScale = new Vector3(5f, 5f, 1f);
            stampTrans.DOScale(Vector3.one, 0.3f).SetEase(Ease.InExpo).OnComplete(() =>
            {
                stampTrans.DOScale(new Vector3(1.2f, 1.2f, 1f), 0.1f).OnComplete(() =>
                {
                    stampTrans.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBounce);
                });
            });
        }
    }

    /// <summary>
    /// Resetting the counter makes a reused popup wait again for both Init and the transition.
    /// </summary>
    public override void OnReuse()
    {
        base.OnReuse();

        _showFlag = 0;
    }

    /// <summary>
    /// Setting _startedAni first lets Update begin syncing the totals. The bonus passed on is total
    /// minus score: a total of 12000 with a score of 10000 shows 2000.
    /// </summary>
    void _ShowScore()
    {
        _startedAni = true;

        ShowScore(_scoreVal, () =>
        {
            ShowLvBonus(_totaVal - _scoreVal, () =>
            {
                DOVirtual.DelayedCall(0.3f, ()=>
                {
                    SoundManager.Instance.PlayEffect("dailybonus_item_show");
                    OnEndedScoreAni(_totaVal, _bestVal);
                }).SetTarget(transform);    
            });
        });
    }

    protected override void OnTransitionCompleted()
    {
        base.OnTransitionCompleted();

        // One of the two readiness signals; see the matching step in Init.
        _showFlag++;
        if(_showFlag == 2)
        {
            _ShowScore();
        }
    }

    /// <summary>
    /// Only stores values here; the UI reset runs in the OnStarted callback because the fields are
    /// looked up in Started.
    /// </summary>
    public void Init(int score, float lvBonus, int total, int best) 
    {
        _passBest = false;
        _startedAni = false;
        _totaVal = total;
        _scoreVal = score;
        _bestVal = best;
        RectTransform.localEulerAngles = Vector3.zero;

        OnStarted(() =>
        {
            _btnClose.gameObject.SetActive(false);
            _btnOK.gameObject.SetActive(false);
            _btnShare.gameObject.SetActive(false);
            _lvBonusGroup.gameObject.SetActive(false);
            _scoreGroup.gameObject.SetActive(false);
            _bestStamp.gameObject.SetActive(false);

            // Negative best values display as 0.
            _bestScore.CurrentNumber = Mathf.Max(best, 0);
            _totalScore.CurrentNumber = 0;
            _score.CurrentNumber = 0;
            _lvBonus.CurrentNumber = 0;

            MultiLangHelper lvb = TransformUtil.FindComponent<MultiLangHelper>(_lvBonusGroup, "txtLvBonus");
            // Turns the bonus fraction into a percentage truncated to one decimal: 0.1234 becomes
            // floor(123.4) / 10 = 12.3%.
            lvb.SetText(MultiLang.Get("lvbonus") + Environment.NewLine + Mathf.Floor(lvBonus * 1000.0f) / 10.0f + "%");

            // Each image turns a full circle in opposite directions, with a per-turn duration from
            // Util.Random(12, 14), looping forever at constant speed.
            _be0.DOLocalRotate(new Vector3(0, 0, 360.0f), (float)Util.Random(12, 14), RotateMode.LocalAxisAdd)
                .SetLoops(-1)
                .SetEase(Ease.Linear);
            _be1.DOLocalRotate(new Vector3(0, 0, -360.0f), (float)Util.Random(12, 14), RotateMode.LocalAxisAdd)
                .SetLoops(-1)
                .SetEase(Ease.Linear);

            // Whichever of this callback and OnTransitionCompleted runs second starts the
            // sequence.
            _showFlag++;
            if (_showFlag == 2)
            {
                _ShowScore();
            }
        });
    }

    void Update()
    {
        if(!_startedAni)
        {
            return;
        }

        // The total display only ever rises to the sum of the two animating numbers, and the best
        // display is raised whenever the total passes it, so the best climbs live.
        long total = _score.AnimatingNum + _lvBonus.AnimatingNum;
        if(total > _totalScore.CurrentNumber)
        {
            _totalScore.CurrentNumber = total;
        }
        if(_totalScore.CurrentNumber > _bestScore.CurrentNumber)
        {
            _bestScore.CurrentNumber = _totalScore.CurrentNumber;
        }
    }

    IEnumerator CaptureScreenshot(string path)
    {
        // The logo is switched on only for the capture and switched off once the pixels are read.
        transform.Find("logo").gameObject.SetActive(true);

        // Waiting for the end of frame lets ReadPixels read the fully rendered frame.
        yield return new WaitForEndOfFrame();

        Texture2D screenImage = new Texture2D(Screen.width, Screen.height);

        screenImage.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
        screenImage.Apply();
        byte[] imageBytes = screenImage.EncodeToPNG();

        transform.Find("logo").gameObject.SetActive(false);

        File.WriteAllBytes(path, imageBytes);

        yield return null;

        AnalyticsHelper.Send("Invite", new Dictionary<string, object>() { { "From", "WtResult" }, { "Locale", Application.systemLanguage.ToString() } });

        // The "$$" placeholder becomes the total with "n0" formatting, meaning group separators
        // and no decimals.
        NativeShare.Instance.Share(MultiLang.Get("desc_share_score").Replace("$$", _totaVal.ToString("n0")) + Environment.NewLine + "https://link.example/share", path, String.Empty, MultiLang.Get("title_share_score"));
    }

    void OnClickedShare(ButtonHelper btn, Vector2 p)
    {
        // Share is ignored while the popup is not closable.
        if (!Closable)
        {
            return;
        }

        string _path = Path.Combine(Application.persistentDataPath, "score.png");
        // The coroutine runs on Common.Instance, so that object hosts it rather than this popup.
        Common.Instance.StartCoroutine(CaptureScreenshot(_path));        
    }
}
