using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

/// <summary>
/// Base of every popup: the flags PopupManager reads when it shows and closes one, the open and
/// close transitions, and the close button. Showing and closing themselves are PopupManager's.
/// </summary>
public class BasePopup : MonoBehaviourEx
{
	public enum Transition
	{
		None,
		Scale,
	}

	/// <summary>
	/// Pool key: PopupPool files a released popup under it.
	/// </summary>
	public string TypeID;
	public PopupManager Manager;

	public bool Closable = true;
	// A tap on the dim layer closes the top popup only when it is soft, normal and user closable.
	public bool SoftClosable = true;
	public bool UserClosable = true;

	public bool Modal = true;
	public float ModalAlpha = 0.7f;

	// While a MustWait popup is open, other popups wait until it closes, except those whose
	// PopupId is in its IgnoredWaiting list.
	public bool MustWait;
	public string[] IgnoredWaiting;
	public string PopupId;

	public bool WithResourceUI;

	public Transition OpenTransition = Transition.Scale;
	public Transition CloseTransition = Transition.Scale;

	/// <summary>
	/// Vertical offset of the popup; subclasses change it before base.Started applies it.
	/// </summary>
	public float ExtraMarginY;

	public UnityAction OnClosed;

	protected ButtonHelper _btnClose;

	private Vector3 _baseScale = Vector3.one;
	private Transition _defaultOpen;
	private Transition _defaultClose;
	private Tween _transition;
	private bool _closeNow;
	private int _showCount;

	protected override void Started()
	{
		base.Started();

		// Transitions changed for one showing (e.g. CloseTransition = None before a scene change)
		// are put back on reuse.
		_defaultOpen = OpenTransition;
		_defaultClose = CloseTransition;

		// The scale set by the subclass before this call is the one the transitions return to.
		_baseScale = transform.localScale;
		if (ExtraMarginY != 0f && RectTransform != null)
			RectTransform.anchoredPosition += new Vector2(0f, ExtraMarginY);

		_btnClose = TransformUtil.FindComponent<ButtonHelper>(transform, "btnClose");
		if (_btnClose == null)
			_btnClose = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnClose");
		if (_btnClose != null)
			_btnClose.OnClicked = OnClickedClose;
	}

	protected override void OnDestroy()
	{
		KillTransition();
		OnClosed = null;
		Manager = null;
		_btnClose = null;
		base.OnDestroy();
	}

	/// <summary>
	/// Called by PopupPool for a fresh or recycled instance, before it is shown.
	/// </summary>
	public virtual void OnReuse()
	{
		OnClosed = null;
		_closeNow = false;
		if (IsStarted)
		{
			OpenTransition = _defaultOpen;
			CloseTransition = _defaultClose;
			// A close button takes one click a showing.
			if (_btnClose is CloseButton)
				_btnClose.SetAutoDisable(1, true);
		}
	}

	public virtual void OnReleased()
	{
		KillTransition();
		transform.localScale = _baseScale;
	}

	public void Show(TweenCallback cb = null)
	{
		PopupManager manager = Manager != null ? Manager : PopupManager.Instance;
		manager.ShowPopup(this, cb);
	}

	/// <summary>
	/// Closes the popup and hands it back to PopupPool (kept when its TypeID is pooled, destroyed
	/// otherwise). immediate skips the close transition.
	/// </summary>
	public void Close(bool immediate = false, TweenCallback cb = null)
	{
		PopupManager manager = Manager != null ? Manager : PopupManager.Instance;
		// Already closed (or closing): only the callback runs, so the popup is not released twice.
		if (!Closable && !manager._popups.Contains(this))
		{
			if (cb != null)
				cb();
			return;
		}
		_closeNow = immediate;
		manager.DestroyPopup(this, cb);
	}

	protected virtual void OnClickedClose(ButtonHelper btn, Vector2 p)
	{
		Close();
	}

	protected virtual void OnTransitionCompleted()
	{
	}

	/// <summary>
	/// Plays the open transition while the popup is being shown (PopupManager sets Closable first),
	/// otherwise the close transition, then calls cb.
	/// </summary>
	public void SetTransition(Transition t, TweenCallback cb)
	{
		KillTransition();
		int count = ++_showCount;

		if (Closable)
		{
			// The open tween waits for Started, so it starts from the scale the popup gave itself;
			// it is dropped when the popup was closed or shown again meanwhile.
			OnStarted(delegate
			{
				if (count != _showCount || IsDead)
					return;
				if (t == Transition.None)
				{
					transform.localScale = _baseScale;
					OpenCompleted(cb);
					return;
				}
				transform.localScale = _baseScale * 0.7f;
				_transition = transform.DOScale(_baseScale, 0.3f).SetEase(Ease.OutBack)
					.OnComplete(delegate { _transition = null; OpenCompleted(cb); });
			});
		}
		else
		{
			if (_closeNow)
			{
				t = Transition.None;
				_closeNow = false;
			}
			if (t == Transition.None || !IsStarted)
			{
				if (cb != null)
					cb();
				return;
			}
			_transition = transform.DOScale(_baseScale * 0.7f, 0.15f).SetEase(Ease.InBack)
				.OnComplete(delegate
				{
					_transition = null;
					transform.localScale = _baseScale;
					if (cb != null)
						cb();
				});
		}
	}

	private void OpenCompleted(TweenCallback cb)
	{
		OnTransitionCompleted();
		if (cb != null)
			cb();
	}

	private void KillTransition()
	{
		if (_transition != null)
		{
			_transition.Kill();
			_transition = null;
		}
	}
}
