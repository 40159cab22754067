/*
 * Runs one canvas-wide manager for popups, a dimming overlay, a resource bar, toasts and flying
 * icons. ShowPopup either queues a popup in _showStack while an older popup is marked MustWait, or
 * shows it, orders the siblings and appends it to _popups. ClosePopup removes the popup, updates
 * the dim, replays queued shows and plays the close transition. The resource bar appears when a
 * popup asks for it. CheckHideResourceUI hides it once no live top popup wants it and the
 * _resourceuiAnimating count of Throw* flights is zero. Prepare runs its effect-pool warm-up once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;

public class PopupManager : MonoBehaviourEx
{
	/// <summary>
	/// Ordered oldest to newest, and the last entry is treated as the top popup. The dim click,
	/// GetLastPopup and the close-transition choice all rely on that order.
	/// </summary>
	public List<BasePopup> _popups = new List<BasePopup>();

	/// <summary>
	/// Holds a show request that ShowPopup deferred, together with its callback, until ClosePopup
	/// replays it.
	/// </summary>
	private struct ShowPopupInfo
	{
		public BasePopup popup;
		public TweenCallback tweenCb;
	}
	/// <summary>
	/// Show requests deferred while a MustWait popup is open. ClosePopup drains them from the
	/// front.
	/// </summary>
	private List<ShowPopupInfo> _showStack = new List<ShowPopupInfo>();
	/// <summary>
	/// Toasts that are still fading, oldest first. ShowToast reuses index 0 before asking the pool
	/// for a new one.
	/// </summary>
	private List<RectTransform> _toasts = new List<RectTransform>();

	private static PopupManager _instance;
	/// <summary>
	/// Awake sets this to the first instance, and any later instance destroys its own GameObject.
	/// </summary>
	public static PopupManager Instance { get { return _instance; } }

    private Canvas _canvas;
    public Canvas Canvas
    {
        get
        {
            // Unity's null comparison also treats a destroyed component as null, so the cached
            // Canvas is looked up again in that case.
            if(_canvas == null)
            {
                _canvas = GetComponent<Canvas>();
            }
            return _canvas;
        }
    }

	private RectTransform _overui;
	public RectTransform OverUI { get { return _overui; } }

	private Image _dimmed;

	private ResourceUI _resourceui;
	public ResourceUI ResourceUI
	{
		get
		{
			if(_resourceui == null)
			{
				_resourceui = TransformUtil.FindComponent<ResourceUI>(transform, "resourceui");
			}
			return _resourceui;
		}
	}
	/// <summary>
	/// True while the resource bar is meant to be visible. ShowResourceUI sets it, HideResourceUI
	/// clears it, and ResetUI sets it to AlwaysShow.
	/// </summary>
	private bool _resourceuiEnabled;
	/// <summary>
	/// Counts Throw* animations still flying toward the resource bar. CheckHideResourceUI won't
	/// hide the bar while this is above zero.
	/// </summary>
	private int _resourceuiAnimating;

	/// <summary>
	/// Makes Prepare's warm-up run only once. Later calls just invoke their callback immediately.
	/// </summary>
	private bool _prepared;
	/// <summary>
	/// True from the start of a ClosePopup transition until that transition's completion delegate
	/// runs.
	/// </summary>
	public bool CloseTransitioning;

	public void Preload(UnityAction cb)
	{
		Prepare(cb);
	}

	void Awake()
	{
		if (_instance == null)
			_instance = this;
		else if (_instance != this)
		{
			Destroy(gameObject);
			return;
		}
	}

	protected override void Started()
	{
		// A duplicate that Awake is destroying returns here, so it never registers the dim
		// listener or touches shared UI.
		if (_instance != this)
			return;

		base.Started();
		_instance = this;

		_dimmed = TransformUtil.FindComponent<Image>(transform, "dimmed");
		_dimmed.gameObject.SetActive(false);
		_dimmed.GetComponent<Button>().onClick.AddListener(OnClickedDimmed);

		_overui = TransformUtil.FindComponent<RectTransform>(transform, "overui");

		GetComponent<Canvas>().planeDistance = 0.0f;

		// The bar starts hidden unless AlwaysShow is set. ShowPopup or SetResourceUI brings it
		// back later.
		if (IsExistsResourceUI() && !ResourceUI.AlwaysShow)
		{
			ResourceUI.gameObject.SetActive(false);
		}

        if (Common.IsOnSafeArea())
        {
            var helper = GetComponent<CanvasHelper>();
            helper.AdjustTargetSafeArea(ResourceUI.RectTransform);
        }
    }

	public void SetEnabledResourceUI(bool v)
	{
		if (ResourceUI != null)
			ResourceUI.SetEnabledButtons(v);
	}

	public void Prepare(UnityAction cb = null)
	{
		if (_prepared)
		{
			if (cb != null)
				cb();
			return;
		}

		// Set before the deferred work starts. A second call made before OnStarted fires therefore
		// takes the early return and runs its callback at once.
		_prepared = true;

		OnStarted(delegate ()
		{
			// object pool 초기화
			UIEffectPool.Instance.Init();

			// cb fires only after all 50 preloaded coins have started and gone back to the pool.
			// The counter must equal the loop count: 50 releases take it from 50 to 0, and the
			// 50th release calls cb.
			int cbCount = 50;
			UnityAction preloadEffectCb = delegate { 
				cbCount--; 
				if (cbCount == 0) { 
					if (cb != null) cb(); 
				}
			};

			for (int i = 0; i < 50; i++)
			{
				ObjectPoolItem coin = UIEffectPool.Instance.GetItem<ObjectPoolItem>("coin", new Vector3(0, 0, 0), transform);
				// Each coin is released as soon as it has started, so the pool ends up holding 50
				// coins that are already initialized.
				coin.OnStarted(delegate (MonoBehaviourEx e) {
					UIEffectPool.Instance.ReleaseItem(e);
					preloadEffectCb();
			});
			}
		});
	}

	private bool IsExistsResourceUI()
	{
		return ResourceUI != null;
	}

	protected override void OnDestroy()
	{
		_popups = null;
		_dimmed = null;
		if (_instance == this)
			_instance = null;
		base.OnDestroy();
	}

	void OnClickedDimmed()
	{
		// Only the newest popup can close from a dim click, and only when SoftClosable, Closable
		// and UserClosable are all true. Unlike GetLastPopup, this lookup does not skip dead
		// popups.
		if (_popups.Count > 0)
		{
			BasePopup lastPopup = _popups[_popups.Count - 1];
			if (lastPopup.SoftClosable && lastPopup.Closable && lastPopup.UserClosable)
				lastPopup.Close();
		}
	}

	/// <summary>
	/// Both lookups skip popups flagged IsDead, scanning from their own end of the list. They
	/// return null when the list is empty or every popup is dead.
	/// </summary>
	public BasePopup GetFirstPopup()
	{
		for (int i = 0; i < _popups.Count; i++)
		{
			if (_popups[i].IsDead == false)
				return _popups[i];
		}
		return null;
	}

	public BasePopup GetLastPopup()
	{
		for (int i = _popups.Count - 1; i >= 0; i--)
		{
			if (_popups[i].IsDead == false)
				return _popups[i];
		}
		return null;
	}

	public int GetPopupCount()
	{
		return _popups.Count;
	}

	/// <summary>
	/// Checks every 0.1 seconds until _popups is empty, then calls cb once. The delayed calls
	/// target this transform.
	/// </summary>
	public void WaitAllClosed(UnityAction cb)
	{
		if (GetPopupCount() == 0)
		{
			cb();
			return;
		}
		DOVirtual.DelayedCall(0.1f, delegate () { WaitAllClosed(cb); }).SetTarget(transform);
	}

	public void CloseLastPopup()
	{
		BasePopup popup = GetLastPopup();
		if (popup != null && popup.Closable && popup.UserClosable)
			popup.Close();
	}

	/// <summary>
	/// Takes a popup from PopupPool, parented to this canvas, and links it back to this manager.
	/// The public overloads then decide whether to show it.
	/// </summary>
	private BasePopup LoadPopup(string relativePath)
	{
		BasePopup popup = PopupPool.Instance.Get(relativePath, transform);
		popup.Manager = this;
		return popup;
	}

	public BasePopup LoadPopup(string relativePath, TweenCallback callback = null, bool autoShow = true)
	{
		BasePopup popup = LoadPopup(relativePath);
		if (autoShow)
			ShowPopup(popup, callback);
		else
			popup.gameObject.SetActive(false);
		return popup;
	}

	public T LoadPopup<T>(string relativePath, TweenCallback callback = null, bool autoShow = true) where T : BasePopup
	{
		BasePopup popup = LoadPopup(relativePath);
		if (autoShow)
			ShowPopup(popup, callback);
		else
			popup.gameObject.SetActive(false);
		// If the pooled root component is not a T, the T component is fetched from the same
		// GameObject instead.
		return popup as T == null ? popup.GetComponent<T>() : (T)popup;
	}

	public void SetResourceUI(bool isLobby)
	{
		// In the lobby, the safe-area background is kept only when the top safe inset applies;
		// otherwise it is destroyed. Outside the lobby it is only hidden, and the bar goes away
		// without a fade.
		if (isLobby)
		{
			Transform safeareaBg = transform.Find("safearea_bg");
			if (safeareaBg != null)
			{
				if (Common.IsOnSafeTop())
					safeareaBg.gameObject.SetActive(true);
				else
					TransformUtil.Destroy(safeareaBg);
			}

			ShowResourceUI(true);
		}
		else
		{
            Transform safeareaBg = transform.Find("safearea_bg");
            if (safeareaBg != null)
                safeareaBg.gameObject.SetActive(false);
            HideResourceUI(true);
		}

        ResourceUI.ResetUI();

		Instance.SetVisibleBannerBG();
	}

	public void ShowResourceUI(bool noAni = false)
	{
		_resourceuiEnabled = true;

		ResourceUI.Refresh();
		// Placing the bar last puts it above any popups already on screen.
		ResourceUI.RectTransform.SetAsLastSibling();
		ResourceUI.gameObject.SetActive(true);
		CanvasGroup group = ResourceUI.GetComponent<CanvasGroup>();
		group.DOKill();
		if (noAni)
		{
			group.alpha = 1.0f;
		}
		else
		{
			if(ResourceUI.gameObject.activeSelf == false)
				group.alpha = 0.0f;

			group.DOFade(1.0f, 0.3f);
		}
	}

	public void ShowPopup(BasePopup popup, TweenCallback callback = null)
	{
		// "팝업이 닫힌 후에 해야함" 카운팅 체크
		for (int i = _popups.Count - 1; i >= 0; i--)
		{
			// The scan runs from the newest popup, and the first MustWait popup found decides. If
			// that popup's IgnoredWaiting lacks this PopupId, the new popup is hidden and queued
			// with its callback, and the method returns. If it is listed, the scan stops and the
			// popup shows normally. Example: with A open (MustWait, IgnoredWaiting = {B}), B shows
			// at once but C waits for the next close.
			if (_popups[i].MustWait)
			{
				bool bIgnore = false;
				if (_popups[i].IgnoredWaiting != null)
				{
					for (int j = 0; j < _popups[i].IgnoredWaiting.Length; j++)
					{
						if(_popups[i].IgnoredWaiting[j] == popup.PopupId)
						{
							bIgnore = true;
							break;
						}
					}
				}

				if (bIgnore == false)
				{
					popup.gameObject.SetActive(false);
					_showStack.Add(new ShowPopupInfo { popup = popup, tweenCb = callback });
					return;
				}
				else
					break;
			}
		}

		popup.gameObject.SetActive(true);

		// A modal popup brings the dim forward at the popup's own alpha. The popup is placed after
		// it, so the dim sits directly underneath.
		if (popup.Modal)
		{
			_dimmed.gameObject.SetActive(true);
			Color modalColor = _dimmed.color;
			modalColor.a = popup.ModalAlpha;
			_dimmed.color = modalColor;
			_dimmed.rectTransform.SetAsLastSibling();
		}

		// WT Popup Scale 체크
		if (Util.IsRatio34())
		{
			// On 3:4 screens, every popup type not in NonScalePopups is shrunk to 0.9 scale, and
			// listed types keep their scale. The array is built lazily once and is static, so all
			// instances share it.
			if (NonScalePopups == null)
			{
				NonScalePopups = new System.Type[]{ typeof(MissionPopup), typeof(MissionWtPopup), typeof(OutOfMovesPopup),
													typeof(OutOfMovesWtPopup), typeof(UnlockEpisodePopup), typeof(AlbumPopup),
													typeof(CoinShopPopup), typeof(VIPOfferPopup), typeof(LimitedTimeOffer),
													typeof(UnlockEpisodePopup)};
			}

			bool bScalePopup = false;
			System.Type findType = popup.GetType();
			for (int i = 0; i < NonScalePopups.Length; i++)
			{
				if (NonScalePopups[i] == findType)
				{
					bScalePopup = true;
					break;
				}
			}

			if (bScalePopup == false)
			{
				popup.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);
			}
		}

		// After this block the sibling order, bottom to top, is: dim, popup, resource bar (when
		// requested), overui.
		popup.RectTransform.SetAsLastSibling();
		if (popup.WithResourceUI && IsExistsResourceUI() && !ResourceUI.AlwaysShow)
		{
			ResourceUI.RectTransform.SetAsLastSibling();
			// The fade-in runs only when the bar wasn't already enabled, so repeated shows don't
			// restart it.
			if (!_resourceuiEnabled)
				ShowResourceUI(false);
			_resourceuiEnabled = true;
		}
		_overui.SetAsLastSibling();

		// Remove followed by Add moves a popup that is shown again to the top without duplicating
		// it.
		_popups.Remove(popup);
		_popups.Add(popup);

		popup.gameObject.SetActive(true);

		popup.Closable = true;

        BasePopup.Transition transition;
		// Only a popup opening onto an empty stack plays its OpenTransition. Opening B while A is
		// open gives B Transition.None.
		if (_popups.Count > 1)
			transition = BasePopup.Transition.None;
		else
			transition = popup.OpenTransition;
		
		SoundManager.Instance.PlayEffect("open_popup", 31, null);
		popup.SetTransition(transition, callback);
	}

	public void ClosePopup(BasePopup popup, TweenCallback callback = null)
	{
		// A popup that is neither closable nor tracked counts as already closed. The callback
		// still runs, so callers waiting on it can proceed.
		if (popup.Closable == false && _popups.IndexOf(popup) == -1)
		{
			if (callback != null)
				callback();
			return;
		}

		bool _lastPopup = _popups.Remove(popup);
		popup.Closable = false;

		// The dim stays up and moves to the top if any remaining popup is modal; otherwise it is
		// hidden.
		if (_dimmed.gameObject.activeSelf)
		{
			bool modalCheck = false;
			for (int i = 0; i < _popups.Count; i++)
			{
				if (_popups[i].Modal)
				{
					modalCheck = true;
					break;
				}
			}
			if (modalCheck == false)
			{
				_dimmed.gameObject.SetActive(false);
			}
			else
			{
				_dimmed.rectTransform.SetAsLastSibling();
			}
		}

		// The loop runs once for each entry present when it starts, always taking the front, so
		// shows replay in queued order. The closed popup has already been removed, so it no longer
		// blocks them, but another open MustWait popup can queue an entry again.
		for(int i = _showStack.Count - 1; i >= 0; i--)
		{
			ShowPopupInfo info = _showStack[0];
			_showStack.RemoveAt(0);
			ShowPopup(info.popup, info.tweenCb);
		}

		if (popup.OnClosed != null)
			popup.OnClosed();

		BasePopup.Transition transition;
		// Mirrors ShowPopup: only the last popup to close plays its CloseTransition. A None
		// transition also skips the close sound, and so does an active LoadingUI.
		if (_popups.Count > 0)
			transition = BasePopup.Transition.None;
		else
			transition = popup.CloseTransition;

		CheckHideResourceUI();

		if (!LoadingUI.Instance.IsShowing && transition != BasePopup.Transition.None)
		{
			SoundManager.Instance.PlayEffect("close_popup", 31, null);
		}
		
		CloseTransitioning = true;
		// On completion the caller's callback runs first. Then the new top popup, the enabled
		// resource bar and overui are raised again in that order, and the bar is hidden if no
		// longer needed.
		popup.SetTransition(transition, delegate
		{
			CloseTransitioning = false;
            if (callback != null)
                callback();
            if (_popups.Count > 0 && !_popups[_popups.Count - 1].IsDead)
            {
                _popups[_popups.Count - 1].transform.SetAsLastSibling();
            }

            if (IsExistsResourceUI() && !ResourceUI.AlwaysShow && _resourceuiEnabled)
            {
                ResourceUI.RectTransform.SetAsLastSibling();
            }
            CheckHideResourceUI();

            _overui.SetAsLastSibling();
        });
	}

	public void DestroyPopup(BasePopup popup, TweenCallback callback = null)
	{
		ClosePopup(popup, delegate
		{
			if (callback != null)
				callback();
			// The popup returns to PopupPool only after the close transition and the caller's
			// callback have both run.
			PopupPool.Instance.Release(popup);
		});
	}

	/// <summary>
	/// Moves target from 'from' to 'to' along a Catmull-Rom path. Its middle point lies half the
	/// distance out, at the from-to angle plus 10 × sign degrees, so sign picks the side the arc
	/// bulges toward. cb must not be null, because it is invoked on completion.
	/// </summary>
	public void Throw(Transform target, Vector2 from, Vector2 to, float duration, int sign, UnityAction cb, float delay = 0.0f, bool scale = true)
	{
		target.transform.position = from;
		Vector3[] path = new Vector3[2];
		float dist = Vector2.Distance(from, to);
		float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(from, to));
		path[0] = from + TransformUtil.RotatePointAroundPivot(new Vector2(dist * 0.5f, 0.0f), Vector2.zero, angle + (10 * sign));
		path[1] = to;
		
		if (scale)
		{
			Sequence seq = DOTween.Sequence();
			// Both scale steps are computed from the starting x scale, and y uses x as well. The
			// pulse grows to 1.1× over 0.3 s, then settles at 0.8× over 0.6 s, and it ignores
			// delay.
			seq.Append(target.transform.DOScale(new Vector3(target.transform.localScale.x * 1.1f, target.transform.localScale.x * 1.1f, 1.0f), 0.3f));
			seq.Append(target.transform.DOScale(new Vector3(target.transform.localScale.x * 0.8f, target.transform.localScale.x * 0.8f, 1.0f), 0.6f));
			seq.SetTarget(target.transform);
			seq.Play();
		}

		if (delay > 0.0f)
		{
			DOVirtual.DelayedCall(delay, delegate
			{
				SoundManager.Instance.PlayEffect("block_move1");
			}).SetTarget(transform);
		}
		else
		{
			SoundManager.Instance.PlayEffect("block_move1");
		}

		// The move waits delay before starting, matching the delayed sound above.
		target.transform.DOPath(path, duration, PathType.CatmullRom, PathMode.TopDown2D).SetEase(Ease.InCubic)
			.OnComplete(delegate { cb(); }).SetDelay(delay);
	}

	/// <summary>
	/// Creates a temporary image on overui and flies it with Throw, then destroys it on arrival. If
	/// effectid is set, that pooled effect plays at the target for 0.7 s before release; cb runs
	/// last.
	/// </summary>
	public Image ThrowIcon(Vector2 from, Vector2 to, Sprite sprite, float duration, int sign, UnityAction cb, float delay = 0.0f, string effectid = null, bool scale = true)
	{
		Image img = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", _overui);
		img.sprite = sprite;
		img.SetNativeSize();

		Throw(img.transform, from, to, duration, sign, delegate
		{
			TransformUtil.Destroy(img);
			if(effectid != null)
			{
				var effect = UIEffectPool.Instance.GetItem<Transform>(effectid, _overui);
				effect.position = to;
				DOVirtual.DelayedCall(0.7f, delegate { UIEffectPool.Instance.ReleaseItem(effect); }).SetTarget(effect.transform);
			}
			cb();
		}, delay, scale);
		return img;
    }

    /// <summary>
    /// Same as the sprite overload, except the sprite is loaded from imgPath.
    /// </summary>
    public Image ThrowIcon(Vector2 from, Vector2 to, string imgPath, float duration, int sign, UnityAction cb, float delay = 0.0f, string effectid = null, bool scale = true)
    {
        Image img = Common.Instance.InstantiateResource<Image>("prefabs/ui/emptyImg", _overui);
        img.sprite = Common.Instance.LoadResource<Sprite>(imgPath);
        img.SetNativeSize();

        Throw(img.transform, from, to, duration, sign, delegate
        {
            TransformUtil.Destroy(img);
            if (effectid != null)
            {
                var effect = UIEffectPool.Instance.GetItem<Transform>(effectid, _overui);
                effect.position = to;
                DOVirtual.DelayedCall(0.7f, delegate { UIEffectPool.Instance.ReleaseItem(effect); }).SetTarget(effect.transform);
            }
            cb();
        }, delay, scale);
        return img;
    }

    public void HideResourceUI(bool noAni = false)
	{
		_resourceuiEnabled = false;
		CanvasGroup group = ResourceUI.GetComponent<CanvasGroup>();
		// DOKill cancels any fade still running from ShowResourceUI. The animated path deactivates
		// the bar only after its 0.3 s fade ends.
		group.DOKill();
		if (noAni)
		{
			group.alpha = 0.0f;
			ResourceUI.gameObject.SetActive(false);
		}
		else
		{
			group.DOFade(0.0f, 0.3f).OnComplete(delegate { ResourceUI.gameObject.SetActive(false); });
		}
	}

	private void CheckHideResourceUI()
	{
		// There is nothing to hide when the bar is missing, always shown, or already disabled.
		if (!IsExistsResourceUI() || ResourceUI.AlwaysShow || !_resourceuiEnabled)
		{
			return;
		}
		BasePopup lastPopup = GetLastPopup();
        // The bar hides when no live popup remains or the top live popup doesn't want it, but only
        // once no Throw* flight is heading to it.
        if (lastPopup == null || !lastPopup.WithResourceUI)
        {
            if (_resourceuiAnimating == 0)
            {
                HideResourceUI();
            }
        }
	}

	public Image ThrowLife(Vector2 from, float duration, UnityAction cb, float delay = 0.0f)
	{
		// Each flight increments the counter and decrements it on arrival, and when the count
		// reaches zero the hide check runs 1 s later. Example: two coins thrown give a count of 2;
		// the first arrival leaves 1 and does nothing, and the second reaches 0 and schedules the
		// check.
		_resourceuiAnimating++;
		return ResourceUI.ThrowLife(from, duration, delegate
		{
			SoundManager.Instance.PlayEffect("increase_heart");
			_resourceuiAnimating--;
			if (_resourceuiAnimating == 0)
			{
				DOVirtual.DelayedCall(1.0f, delegate { CheckHideResourceUI(); }).SetTarget(transform);
			}
			if (cb != null)
				cb();
		}, delay);
	}

	public Image ThrowInfinityLife(Vector2 from, float duration, UnityAction cb = null, float delay = 0.0f)
	{
		_resourceuiAnimating++;
		return ResourceUI.ThrowInfinityLife(from, duration, delegate
		{
			SoundManager.Instance.PlayEffect("increase_heart");
			_resourceuiAnimating--;
			if (_resourceuiAnimating == 0)
			{
				DOVirtual.DelayedCall(1.0f, delegate { CheckHideResourceUI(); }).SetTarget(transform);
			}
			if (cb != null)
				cb();
		}, delay);
	}

	public Image ThrowCoin(Vector2 from, float duration, UnityAction cb, float delay = 0.0f)
	{
		_resourceuiAnimating++;

		return ResourceUI.ThrowCoin(from, duration, delegate
		{
			SoundManager.Instance.PlayEffect("increase_coin");
			_resourceuiAnimating--;
			if (_resourceuiAnimating == 0)
			{
				DOVirtual.DelayedCall(1.0f, delegate { CheckHideResourceUI(); }).SetTarget(transform);
			}
			if (cb != null)
				cb();
		}, delay);
	}

	public Image ThrowLifeToInbox(Vector2 from, float duration, UnityAction cb, float delay = 0.0f)
	{
		// When the lobby has an inbox, the heart flies there as an icon with the "buy_heart"
		// effect and leaves the counter untouched. Without an inbox it falls back to ThrowLife.
		Transform inboxTarget = LobbyUI.Inbox;
		if (inboxTarget == null)
			return ThrowLife(from, duration, cb, delay);

		return ThrowIcon(from, inboxTarget.position, "ui/lobby/img_heart", duration, 1, delegate
		{
			SoundManager.Instance.PlayEffect("increase_heart");
			if (cb != null)
				cb();
		}, delay, "buy_heart");
	}

	public Image ThrowLifeTo(Vector2 to, float duration, UnityAction cb, float delay = 0.0f)
	{
		_resourceuiAnimating++;

		return ResourceUI.ThrowLifeTo(to, duration, delegate
		{
			SoundManager.Instance.PlayEffect("increase_heart");
			_resourceuiAnimating--;
			if (_resourceuiAnimating == 0)
			{
				DOVirtual.DelayedCall(1.0f, delegate { CheckHideResourceUI(); }).SetTarget(transform);
			}
			if (cb != null)
				cb();
		}, delay);
	}

	public Image ThrowTo(Vector2 from, string to, float duration, UnityAction cb, float delay = 0.0f)
	{
		// to names the resource bar's counter, as ResourceUI's children are named: "coin", else "life".
		if (to == "coin")
			return ThrowCoin(from, duration, cb, delay);

		_resourceuiAnimating++;

		return ResourceUI.ThrowLife(from, duration, delegate
		{
			SoundManager.Instance.PlayEffect("increase_heart");
			_resourceuiAnimating--;
			if (_resourceuiAnimating == 0)
			{
				DOVirtual.DelayedCall(1.0f, delegate { CheckHideResourceUI(); }).SetTarget(transform);
			}
			if (cb != null)
				cb();
		}, delay);
	}

	public void ResetUI()
	{
		// Every tracked popup goes back to the pool and queued shows are dropped. The bar returns
		// to its AlwaysShow state, and all overui children except "bannerbg" are destroyed,
		// including icons still in flight.
		for (int i = _popups.Count - 1; i >= 0; i--)
			PopupPool.Instance.Release(_popups[i]);

		_popups.Clear();

		_showStack.Clear();

		_dimmed.gameObject.SetActive(false);
		_resourceuiEnabled = ResourceUI.AlwaysShow;
		_resourceuiAnimating = 0;
		ResourceUI.gameObject.SetActive(ResourceUI.AlwaysShow);
		for (int i = _overui.childCount - 1; i >= 0; i--)
		{
			if (_overui.GetChild(i).name == "bannerbg")
				continue;
			TransformUtil.Destroy(_overui.GetChild(i));
		}

		Instance.Canvas.worldCamera = null;
	}
	
	/// <summary>
	/// Only the exact runtime type matches, so subclasses are not closed. Popups that aren't
	/// Closable are left open.
	/// </summary>
	public void ClosePopup(Type type)
	{
		for (int i = _popups.Count - 1; i >= 0; i--)
		{
			if (_popups[i].Closable && _popups[i].GetType() == type)
				_popups[i].Close();
		}
	}

	public void ShowToast(string msg)
	{
		ShowToast(msg, Vector3.zero);
	}

	public void ShowToast(string msg, Vector3 position)
	{
		ShowToast(msg, position, new Vector2(0.5f, 0.5f));
	}

    private static System.Type[] NonScalePopups;

	public void ShowToast(string msg, Vector3 position, Vector2 pivot)
	{
		RectTransform toast;
		// A toast still fading is stopped and reused at the new position, so at most one toast is
		// tracked at a time.
		if (_toasts.Count >= 1)
		{
			_toasts[0].DOKill();
			TransformUtil.FindComponent<Text>(_toasts[0], "Text").DOKill();
			TransformUtil.FindComponent<Image>(_toasts[0], "Image").DOKill();
			toast = _toasts[0];
			_toasts.RemoveAt(0);
			toast.transform.localPosition = position;
		}
		else
		{
			toast = UIEffectPool.Instance.GetItem<RectTransform>("toast", position, transform);
		}

		toast.SetAsLastSibling();
		MultiLangHelper text = TransformUtil.FindComponent<MultiLangHelper>(toast, "Text");
		TransformUtil.FindComponent<MultiLangHelper>(toast, "Text").SetText(msg);
		// The toast rises 30 units over 2 s. Its text and backdrop fade out over 0.5 s after a 1.5
		// s delay, and once the text fade ends the toast leaves _toasts, so the next call takes
		// one from the pool.
		toast.DOAnchorPosY(toast.anchoredPosition.y + 30, 2.0f);
		toast.pivot = pivot;
		toast.localScale = Vector3.one;

		Color c = text.Text.color;
		c.a = 1.0f;
		text.Text.color = c;

		Image img = TransformUtil.FindComponent<Image>(toast, "Image");
		c = img.color;
		c.a = 0.47058823529f;
		img.color = c;

		_toasts.Add(toast);
        // The backdrop is sized to the text width plus 20 units.
        img.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TransformUtil.GetWidth(text.RectTransform) + 20);
        text.Text.DOFade(0.0f, 0.5f).SetDelay(1.5f).OnComplete(delegate () { img.DOKill(); _toasts.Remove(toast); });
		img.DOFade(0.0f, 0.5f).SetDelay(1.5f);
	}

	public void SetVisibleBannerBG()
	{
		// A missing banner makes this a no-op. For banner targets, the banner's height is set to
		// the canvas-space y of Common.SafeArea.y; otherwise the banner is hidden.
		RectTransform banner = TransformUtil.FindRectTransform(transform, "overui/bannerbg");
		if (banner == null)
			return;

		if (Session.IsBannerTarget())
		{
			float matchStep = GetComponent<CanvasScaler>().matchWidthOrHeight;
			banner.gameObject.SetActive(true);
			banner.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, TransformUtil.ScreenToCanvasPos(new Vector2(0.0f, Common.SafeArea.y), new Vector2(0.0f, 0.0f), RectTransform).y);
		}
		else
		{
			banner.gameObject.SetActive(false);
		}
	}
}
