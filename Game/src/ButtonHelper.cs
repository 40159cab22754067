/*
 * Makes a uGUI Button react to touch: it shrinks while pressed, pulses its images grey while
 * hovered, wiggles at random on a timer, and passes presses, drags and clicks to public delegates.
 * The Button on the same object holds the interactable state. _in and _down follow the pointer,
 * and a click is raised on release only if the pointer never left. ResetAni is the single path
 * that returns every child graphic to white, its material and the scale to OriginalScale.
 * AutoDisable and PreventDoubleClick filter clicks before OnClicked runs.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using Random = UnityEngine.Random;

public class ButtonHelper : EventTrigger
{
	public float HighlightInterval;
	public float HighlighRate = 30;

	float _highlightCount;

	public bool _animation = true;
	public bool Animation {
		get => _animation;
		set
		{
			// Only a real change resets the visuals, so tweens that are running are not killed for
			// nothing.
			if (_animation == value) return;
			_animation = value;
			ResetAni();
		}
	}

	public bool _enableInteractableFilter;
	public bool EnableInteractableFilter {
		get => _enableInteractableFilter;
		set {
			if (_enableInteractableFilter == value) return;
			_enableInteractableFilter = value;
			ResetAni();
		}
	}

	public Vector3 OriginalScale = Vector3.one;
	public bool PreventDoubleClick = true;

	private Button _btn;
	private Tween _scaleTween;
	private bool _in;
	private bool _down;
	private float _lastClickTime;

	public object UserObject;

	public UnityAction<ButtonHelper, Vector2> OnPressed;
	public UnityAction<ButtonHelper, Vector2> OnClicked;
	public UnityAction<ButtonHelper, Vector2> OnMoved;

	/// <summary>
	/// SetAutoDisable(1) leaves the button interactable. The first click drops the count to 0 and
	/// disables the button, and later clicks are ignored. With -1 neither branch in _OnClicked
	/// runs.
	/// </summary>
	public int AutoDisable = -1; // 0=disable, -1=unlimited, other=count
	public void SetAutoDisable(int count = 1, bool resetInteractable = true)
	{
		AutoDisable = count;
		if (resetInteractable && _btn != null)
			interactable = AutoDisable == -1 || AutoDisable > 0;
	}

	protected RectTransform _rectTransform;
	public virtual RectTransform RectTransform
	{
		get
		{
			if (_rectTransform == null)
			{
				_rectTransform = GetComponent<RectTransform>();
				return _rectTransform;
			}
			return _rectTransform;
		}
	}

	public bool interactable
	{
		get
		{
			if (_btn == null)
				_btn = GetComponent<Button>();

			return _btn.interactable;
		}
		set
		{
			if (_btn == null)
				_btn = GetComponent<Button>();

			if (_btn.interactable == value) return;
			_btn.interactable = value;
			// Turning the button off clears the hover and press state, so a release that comes
			// later cannot raise a click.
			if (!value)
			{
				_in = false;
				_down = false;
			}
			InitAni();
		}
	}

	private bool _started;

	protected virtual void Start()
	{
		_btn = GetComponent<Button>();
		_started = true;
		_in = false;

		InitAni();
	}

	protected virtual void OnDestroy()
	{
		_btn = null;
		_scaleTween = null;
		OnClicked = null;
		OnPressed = null;
		OnMoved = null;
		UserObject = null;
		_rectTransform = null;
	}

	protected virtual void OnEnable()
	{
		// _btn is only assigned in Start, so re-enabling the object before that skips the reset.
		if (_started)
			InitAni();
	}

	public void ResetAni()
	{
		if (_scaleTween != null && !_scaleTween.IsComplete())
			_scaleTween.Kill();

		// The grayscale material is used only while the filter is on and the button is not
		// interactable. Otherwise null puts back each graphic's default material.
		var mat = _enableInteractableFilter && _btn != null && !_btn.interactable
			? Common.Instance.GrayscaleMaterial
			: null;
		var graphics = GetComponentsInChildren<Graphic>(true);
		foreach (var g in graphics)
		{
			g.DOKill();
			// Fully transparent graphics keep their colour and material untouched.
			if (g.color.a == 0) continue;
			if (g is Image)
				((Image)g).color = Color.white;
			g.material = mat;
		}

		transform.localScale = OriginalScale;
	}

	private void InitAni()
	{
		if (!Animation) return;
		ResetAni();
	}

	public override void OnCancel(BaseEventData eventData)
	{
		base.OnCancel(eventData);
		_in = false;
		_down = false;
		InitAni();
	}

	public override void OnPointerDown(PointerEventData eventData)
	{
		base.OnPointerDown(eventData);

		if (_btn == null || !_btn.interactable) return;

		_down = true;
		_in = true;
		if (OnPressed != null) OnPressed(this, eventData.position);

		if (!Animation) return;

		// The shrink is to 95% of OriginalScale on x and y, with z fixed at 1: (2,2,1) becomes
		// (1.9,1.9,1) in 0.08s.
		_scaleTween = transform.DOScale(new Vector3(OriginalScale.x * 0.95f, OriginalScale.y * 0.95f, 1), 0.08f);
	}

	public override void OnDrag(PointerEventData eventData)
	{
		base.OnDrag(eventData);
		if (OnMoved != null) OnMoved(this, eventData.position);
	}

	public override void OnPointerEnter(PointerEventData eventData)
	{
		base.OnPointerEnter(eventData);

		if (_btn == null || !_btn.interactable) return;

		_in = true;
		if (!Animation) return;
		var imgs = GetComponentsInChildren<Image>(true);
		foreach (var img in imgs)
		{
			if (img.color.a == 0) continue;
			// SetTarget(img) ties the endless grey-and-back loop to the image, so DOKill on that
			// graphic in ResetAni stops it.
			var s = DOTween.Sequence();
			s.SetTarget(img);
			s.Append(img.DOColor(new Color(0.8f, 0.8f, 0.8f), 0.4f));
			s.Append(img.DOColor(Color.white, 0.4f));
			s.SetLoops(-1);
			s.Play();

		}
	}

	public override void OnPointerExit(PointerEventData eventData)
	{
		base.OnPointerExit(eventData);

		if (_btn == null || !_btn.interactable) return;

		_in = false;
		_down = false;

		if (!Animation) return;
		InitAni();
	}

	public override void OnPointerUp(PointerEventData eventData)
	{
		base.OnPointerUp(eventData);

		if (_btn == null || !_btn.interactable) return;

		_down = false;

		if (Animation)
			_scaleTween = transform.DOScale(OriginalScale, 0.08f);

		if (_in)
		{
			if (PreventDoubleClick)
			{
				// A release less than 0.1s after the last accepted click is dropped before the
				// sound plays.
				if (Time.time - _lastClickTime < 0.1f) return;
				_lastClickTime = Time.time;
			}

			SoundManager.Instance.PlayEffect("btnclick");
			_OnClicked(eventData.position);
		}
	}

	public virtual void _OnClicked(Vector2 position)
	{
		if (AutoDisable == 0) return;
		if (AutoDisable > 0)
		{
			AutoDisable--;
			if (AutoDisable == 0) interactable = false;
		}

		if (OnClicked != null) OnClicked(this, position);
	}

	// Update is called once per frame
	void Update()
	{
		// _highlightCount goes back to 0 each time it reaches HighlightInterval. A wiggle plays
		// only when the button is not held and a value from Util.Random(0f, 100f) is greater than
		// HighlighRate.
		if (HighlightInterval > 0 && interactable)
		{
			_highlightCount += Time.deltaTime;
			if (_highlightCount >= HighlightInterval)
			{
				_highlightCount = 0;
				if (!_down && HighlighRate < Util.Random(0f, 100f))
				{
					var s = DOTween.Sequence();
					// The rotation goes +2°, then -2°, then back to 0° about z, 0.1s per step,
					// while a 0.2s scale shake runs at the same time.
					s.Append(transform.DOLocalRotate(new Vector3(0, 0, 2), 0.1f));
					s.Append(transform.DOLocalRotate(new Vector3(0, 0, -2), 0.1f));
					s.Append(transform.DOLocalRotate(new Vector3(0, 0, 0), 0.1f));
					s.Play();
					transform.DOShakeScale(0.2f, new Vector3(0.1f, 0.1f, 0), 10, 90, true);
				}
			}
		}
	}
}
