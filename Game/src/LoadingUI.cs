using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Full-screen loading cover kept across scenes: shown before a scene change (the plain one, or
/// the level one before a game), hidden by the next scene once it is ready. Loaded from its prefab
/// on first use.
/// </summary>
public class LoadingUI : MonoBehaviourEx
{
	private const string PrefabPath = "prefabs/ui/loadingUI";

	/// <summary>
	/// Skips the next loading-screen ad (set right after a rewarded ad).
	/// </summary>
	public static bool SkipAdOnce;

	private static LoadingUI _instance;
	public static LoadingUI Instance
	{
		get
		{
			if (_instance == null)
				Instantiate(Resources.Load<LoadingUI>(PrefabPath));
			return _instance;
		}
	}

	private bool _showing;
	public bool IsShowing { get { return _showing; } }

	private CanvasGroup _group;

	private void Awake()
	{
		if (_instance != null && _instance != this)
		{
			Destroy(gameObject);
			return;
		}
		_instance = this;
		DontDestroyOnLoad(gameObject);

		_group = GetComponent<CanvasGroup>();
		transform.Find("loading").gameObject.SetActive(false);
		transform.Find("gameLoading").gameObject.SetActive(false);
		gameObject.SetActive(false);
	}

	protected override void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
		base.OnDestroy();
	}

	/// <summary>
	/// The cover renders through the current scene's camera.
	/// </summary>
	public void CheckCamera()
	{
		GetComponent<Canvas>().worldCamera = Camera.main;
	}

	public void ShowLoading(UnityAction cb, bool allowAd = true)
	{
		Show("loading", cb, allowAd);
	}

	/// <summary>
	/// The level cover, for Session's level (a weekly-tour run shows level 1, as GameUI does); cb
	/// runs once it is up (and after the ad when allowed).
	/// </summary>
	public void ShowGameLoading(UnityAction cb, bool allowAd = false)
	{
		Text txtLevel = TransformUtil.FindComponent<Text>(transform, "gameLoading/txtLevel");
		txtLevel.text = MultiLang.Get("level#").Replace("$$", (Session.IsWeeklyTourMode() ? 1 : Session.Instance.level).ToString());
		Show("gameLoading", cb, allowAd);
	}

	private void Show(string child, UnityAction cb, bool allowAd)
	{
		_showing = true;
		CheckCamera();
		gameObject.SetActive(true);
		transform.Find("loading").gameObject.SetActive(child == "loading");
		transform.Find("gameLoading").gameObject.SetActive(child == "gameLoading");

		_group.DOKill();
		_group.alpha = 0f;
		_group.DOFade(1f, 0.3f).OnComplete(delegate
		{
			if (allowAd)
				ShowAd(cb);
			else if (cb != null)
				cb();
		});
	}

	/// <summary>
	/// An interstitial for its targets when one is ready, unless a rewarded ad just played.
	/// </summary>
	private void ShowAd(UnityAction cb)
	{
		bool skip = SkipAdOnce;
		SkipAdOnce = false;
		if (skip || !Session.IsInterstitialTarget() || !AdManager.IsReadyInterstitial())
		{
			if (cb != null)
				cb();
			return;
		}
		AdManager.ShowInterstitial(delegate (AdManager.ResultType result)
		{
			if (cb != null)
				cb();
		});
	}

	/// <summary>
	/// Fades the cover out, then calls cb; at once when it is not showing.
	/// </summary>
	public void Hide(UnityAction cb)
	{
		if (!_showing)
		{
			if (cb != null)
				cb();
			return;
		}

		_showing = false;
		_group.DOKill();
		_group.DOFade(0f, 0.3f).OnComplete(delegate
		{
			gameObject.SetActive(false);
			if (cb != null)
				cb();
		});
	}
}
