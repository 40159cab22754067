/*
 * Runs the in-game settings drop-down. Started caches the buttons, records each child of bg's
 * resting Y, then collapses every child to (0, 0) with transparent images. Toggle animates between
 * that collapsed state and the open one, and _on records which state is showing. The music and
 * effect buttons flip the SoundManager mute flags and show their disabled overlays to match. While
 * the panel is open, Update closes it on a click outside bg, and opening it in a time-attack level
 * also raises Game_Pause.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;

public class IngameSettings : MonoBehaviourEx
{
    private RectTransform _bg;
    private ButtonHelper _btnSetting;
    private ButtonHelper _btnMusic;
    private ButtonHelper _btnEffect;
    private ButtonHelper _btnQuit;
    private bool _on = false;
    /// <summary>
    /// Parallel to _innerNodes: index i holds the resting Y of child i, which is used when opening.
    /// </summary>
    private List<float> _innerNodesY = new List<float>();
    private List<RectTransform> _innerNodes = new List<RectTransform>();

    protected override void OnDestroy()
    {
        base.OnDestroy();

        
        this._bg = null;
        this._btnSetting = null;
        this._btnMusic = null;
        this._btnEffect = null;
        this._btnQuit = null;

        this._innerNodes = null;
        this._innerNodesY = null;
    }

    protected override void Started()
    { 
        base.Started();

        // The music, effect and exit buttons are looked up under bg, while the settings button
        // sits directly under this object.
        this._bg = this.transform.FindComponent<RectTransform>("bg");
        this._btnSetting = this.transform.FindComponent<ButtonHelper>("btnSetting");
        this._btnMusic = this._bg.transform.FindComponent<ButtonHelper>("btnMusic");
        this._btnEffect = this._bg.transform.FindComponent<ButtonHelper>("btnEffect");
        this._btnQuit = this._bg.transform.FindComponent<ButtonHelper>("btnExit");

        // Each overlay starts in step with the current mute flag.
        this._btnMusic.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteMusic);
        this._btnEffect.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteEffect);

        this._btnSetting.OnClicked = this.OnClickedSetting;
        this._btnMusic.OnClicked = this.OnClickedMusic;
        this._btnEffect.OnClicked = this.OnClickedEffect;
        this._btnQuit.OnClicked = this.OnClickedQuit;

        // Child order sets the indices of both lists. After this loop every child sits at (0, 0),
        // fully transparent, until the first open.
        for (var i = 0; i < this._bg.childCount; i++)
        { 
            this._innerNodes.Add(this._bg.GetChild(i).GetComponent<RectTransform>());
            this._innerNodesY.Add(this._innerNodes[i].anchoredPosition.y);
            this._innerNodes[i].anchoredPosition = new Vector2(0, 0);

            var images = this._innerNodes[i].GetComponentsInChildren<UnityEngine.UI.Image>();

            foreach (var image in images)
            {
                image.color = new Color(1f, 1f, 1f, 0f);
            }
        }
    }
    private void OnClickedEffect(ButtonHelper btn, Vector2 p)
    {
        SoundManager.Instance.MuteEffect = !SoundManager.Instance.MuteEffect;
        this._btnEffect.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteEffect);
    }

    private void OnClickedMusic(ButtonHelper btn, Vector2 p)
    { 
        SoundManager.Instance.MuteMusic = !SoundManager.Instance.MuteMusic;
        this._btnMusic.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteMusic);
    }

    private void OnClickedQuit(ButtonHelper btn, Vector2 p)
    { 
        // Acts only while the panel is open: it requests a quit through the event system and then
        // closes the panel.
        if (this._on == false)
        {
            return;
        }

        EventManager.TriggerEvent(EventName.Game_RequestQuit, null);
        this.Toggle();
    }

    private void OnClickedSetting(ButtonHelper btn, Vector2 p)
    { 
        this.Toggle();
    }

    /// <summary>
    /// Closes the panel only when it is open. Calling it while closed does nothing.
    /// </summary>
    public void Off()
    {
        if (this._on)
        {
            this.Toggle();
        }
    }
    
    private void Toggle()
    { 
        // Stops a running size tween on bg, so a quick second toggle starts from the current
        // height.
        this._bg.transform.DOKill();

        // Closing shrinks bg to height 80 over 0.2 seconds, then hides it and restores the
        // settings button's own bg and animation. Meanwhile the children slide to Y 0 and fade
        // out.
        if (this._on == true)
        {
            this._bg.gameObject.SetActive(true);
            this._bg.DOSizeDelta(new Vector2(this._bg.rect.width, 80), 0.2f).OnComplete(delegate()
            {
                this._bg.gameObject.SetActive(false);
                this._btnSetting.transform.Find("bg").gameObject.SetActive(true);
                this._btnSetting.ResetAni();
            });

            for (var i = 0; i < this._innerNodes.Count; i++)
            {
                this._innerNodes[i].DOKill();
                this._innerNodes[i].DOAnchorPosY(0, 0.2f);

                var images = this._innerNodes[i].GetComponentsInChildren<UnityEngine.UI.Image>();

                foreach (var image in images)
                {
                    image.DOFade(0, 0.2f);
                }
            }
        }
        else
        {
            this._bg.gameObject.SetActive(true);
            this._btnSetting.transform.Find("bg").gameObject.SetActive(false);
            // Opening resets the height to 80 first, so the 0.4 second OutBack tween always grows
            // from 80 to 318 with an overshoot. The children return to their recorded Y and fade
            // in over 0.2 seconds.
            this._bg.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 80);
            this._bg.DOSizeDelta(new Vector2(this._bg.rect.width, 318), 0.4f).SetEase(Ease.OutBack);

            for (var i = 0; i < this._innerNodes.Count; i++)
            {
                this._innerNodes[i].DOKill();
                this._innerNodes[i].DOAnchorPosY(this._innerNodesY[i], 0.4f).SetEase(Ease.OutBack);

                var images = this._innerNodes[i].GetComponentsInChildren<Image>();

                foreach (var image in images)
                {
                    image.DOFade(1, 0.2f);
                }
            } 

            if (Session.IsTimeAttackLevel())
            {
                EventManager.TriggerEvent(EventName.Game_Pause, null);
            }
        }

        // Flipped after the tweens start, so the branch above acted on the state from before this
        // call.
        this._on = !this._on;
    }

    /// <summary>
    /// While the panel is open, a left mouse press outside bg's rectangle, tested against
    /// Camera.main, closes it.
    /// </summary>
    void Update()
    {
        if (this._on == false)
        {
            return;
        }
        
        if (Input.GetMouseButtonDown(0))
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(this._bg, Input.mousePosition, Camera.main) == false)
            {
                this.Toggle();
            }
        }
    }
}
