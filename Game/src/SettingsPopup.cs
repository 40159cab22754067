/*
 * Settings popup that wires all of its buttons in Started. These cover music and effect muting,
 * the push-notification switch, language, a contact mail, an optional achievements button, the
 * FBHelper login button and an optional purchase-restore button. Each toggle flips a stored
 * setting and shows a "disabled" child overlay while that setting is off. Tapping the version text
 * shows an interstitial through a polling helper that waits until the ad is ready or gives up. The
 * restore flow reads Apple purchase receipts and, for an unexpired VIP purchase, sets VIP times on
 * UserInfo and converts life messages to coin messages.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.Purchasing.Security;

public class SettingsPopup : BasePopup
{
	private ButtonHelper _btnMusic;
	private ButtonHelper _btnEffect;
	private ButtonHelper _btnNoti;
	private ButtonHelper _btnGame;
	private ButtonHelper _btnLanguage;
	private ButtonHelper _btnFacebook;
	private ButtonHelper _btnContact;

	/// <summary>
	/// Maps MultiLang.Current values to flag sprite names under ui/setting/; languages not listed
	/// fall back to the "default" entry.
	/// </summary>
	private static Dictionary<string, string> _flagMap = new Dictionary<string, string>();

	static SettingsPopup()
	{
		_flagMap.Add("default", "language_eng");
		_flagMap.Add("german", "btn_language_germany");
		_flagMap.Add("french", "btn_language_france");
		_flagMap.Add("italian", "btn_language_italy");
		_flagMap.Add("russian", "btn_language_russia");
		_flagMap.Add("spanish", "btn_language_spain");
		_flagMap.Add("korean", "btn_language_korea");
		_flagMap.Add("japanese", "btn_language_japan");
		_flagMap.Add("chinese", "language_china");
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		_btnMusic = null;
		_btnEffect = null;
		_btnNoti = null;
		_btnGame = null;
		_btnLanguage = null;
		_btnFacebook = null;
		_btnContact = null;
	}

	/// <summary>
	/// Polls every 0.5 s while placement 3 is not ready, adding 0.5 to waitTime on each retry.
	/// After 20 retries waitTime reaches 10 and cb runs without an ad. SetTarget ties each delayed
	/// call to this popup's transform.
	/// </summary>
	private void ShowFBAds(UnityEngine.Events.UnityAction cb, float waitTime = 0)
	{
		if (AdManager.IsReadyInterstitial(3))
		{
			AdManager.ShowInterstitial(3, (AdManager.ResultType result)=> {
				if (cb != null)
					cb();
			});
		}
		else
		{
			if (waitTime < 10)
			{
				DOVirtual.DelayedCall(0.5f, ()=> {
					ShowFBAds(cb, waitTime + 0.5f);
				}).SetTarget(transform);
			}
			else
			{
				if (cb != null)
					cb();
			}
		}
	}

	/// <summary>
	/// Same polling as ShowFBAds, for placement 4.
	/// </summary>
	private void ShowIronAds(UnityEngine.Events.UnityAction cb, float waitTime = 0)
	{
		if (AdManager.IsReadyInterstitial(4))
		{
			AdManager.ShowInterstitial(4, (AdManager.ResultType result) => {
				if (cb != null)
					cb();
			});
		}
		else
		{
			if (waitTime < 10)
			{
				DOVirtual.DelayedCall(0.5f, () => {
					ShowIronAds(cb, waitTime + 0.5f);
				}).SetTarget(transform);
			}
			else
			{
				if (cb != null)
					cb();
			}
		}
	}

	protected override void Started()
	{
		base.Started();
		TransformUtil.FindComponent<ButtonHelper>(transform, "bg/txtVer").OnClicked = (ButtonHelper btn, Vector2 p)=> {
			WaitingUI.Instance.Show();
			// Requests a load only when placement 3 is not ready; ShowFBAds then hides the waiting
			// UI after the ad or the 10-second timeout.
			if (!AdManager.IsReadyInterstitial(3))
				AdManager.ReadyInterstitial();
			ShowFBAds(()=> {
				WaitingUI.Instance.Hide();
			});
		};

		_btnMusic = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnMusic");
		_btnEffect = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnEffect");
		_btnNoti = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnNoti");
		_btnLanguage = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnLanguage");
		_btnContact = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnContact");
		_btnFacebook = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnFacebook");
		ButtonHelper btnIAP = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnIAP");
		// The restore button may be absent from the prefab, so it is wired only when found.
		if (btnIAP != null)
		{
			btnIAP.OnClicked = (ButtonHelper btn, Vector2 p) => {
				WaitingUI.Instance.Show();
				IAPHelper.Instance.RestorePurchases((int status, string msg)=> {
					// Receipts are read only for a non-VIP user whose restore returned status 0;
					// any other case shows the failure alert.
					if (!UserInfo.Instance.IsVIP && status == 0)
					{
						IAPHelper.Instance.GetAppleReceipt("com.qualenor.logalaxy.vip1", (AppleInAppPurchaseReceipt[] receipts) => {
							WaitingUI.Instance.Hide();
							ConfirmPopup pp = PopupManager.Instance.LoadPopup<ConfirmPopup>("alert");
							if (receipts == null)
							{
								pp.setText("bg/txt", MultiLang.Get("restore_iap_fail"));
							}
							else
							{
								// 구입내역을 검사해서 복구시켜준다.
								int successCount = 0;
								IAPItem item = IAPConfig.Instance.GetItem("com.qualenor.logalaxy.vip1");
								for (int i = 0; i < receipts.Length; i++)
								{
									AppleInAppPurchaseReceipt rr = receipts[i];
									// Receipts whose cancellation date falls in 2015 or later are
									// treated as cancelled.
									if (rr.cancellationDate.Year >= 2015)
										continue; // 취소된 항목
									DateTime st = rr.originalPurchaseDate;
									// VIP end is the original purchase time in Unix seconds plus
									// the item's vipTime; only an end still in the future restores
									// VIP.
									long endTime = Util.UnixTimeStamp(st) + item.vipTime.Get(); // 구매일 + VIP기간
									if (endTime > Util.NowUnixTimeStamp())
									{
										UserInfo.Instance.VIPStartTime = Util.UnixTimeStamp(st);
										UserInfo.Instance.VIPEndTime = endTime;
										// Once VIP is set, life messages become coin messages, and
										// listeners are notified only if any changed.
										if (MessageManager.ReplaceLifeToCoin(true))
											EventManager.TriggerEvent(EventName.ChangedMessages);
										successCount++;
									}
								}
								if (successCount > 0)
								{
									EventManager.TriggerEvent(EventName.ChangedUserInfo);
									// The success text always puts "1" in place of "$$".
									pp.setText("bg/txt", MultiLang.Get("restore_iap_success").Replace("$$", "1"));
								}
								else
								{
									pp.setText("bg/txt", MultiLang.Get("restore_iap_fail"));
								}
							}
						});
					}
					else
					{
						// WaitingUI is hidden here too, because the receipt callback that would
						// hide it is never reached on this path.
						WaitingUI.Instance.Hide();
						ConfirmPopup pp = PopupManager.Instance.LoadPopup<ConfirmPopup>("alert");
						pp.setText("bg/txt", MultiLang.Get("restore_iap_fail"));
					}
						
				});
			};
		}

		// Each "disabled" child is active while its setting is off.
		_btnMusic.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteMusic);
		_btnEffect.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteEffect);
		_btnNoti.transform.Find("disabled").gameObject.SetActive(!SaveHelper.Instance.GetBool("PushNotiOn", true));

		_btnMusic.OnClicked = OnClickedMusic;
		_btnEffect.OnClicked = OnClickedEffect;
		_btnNoti.OnClicked = OnClickedNoti;
		_btnContact.OnClicked = OnClickedContactUs;
		_btnFacebook.OnClicked = OnClickedFacebook;
		_btnLanguage.OnClicked = OnClickedLang;
		_btnGame = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnGooglePlay");
		// The achievements button is activated only when the prefab contains it.
		if (_btnGame != null)
		{
			_btnGame.gameObject.SetActive(true);
			_btnGame.OnClicked = OnClickedGame;
		}
		// 선택된 언어 플래그 표시
		string flagPath = _flagMap["default"];
		// An unlisted language keeps the default flag.
		if (_flagMap.ContainsKey(MultiLang.Current))
		{
			flagPath = _flagMap[MultiLang.Current];
		}
		Image flag = TransformUtil.FindComponent<Image>(_btnLanguage.transform, "icon");
		flag.sprite = Common.Instance.LoadResource<Sprite>("ui/setting/" + flagPath);

		_btnFacebook.SetAutoDisable(1, true);
		UpdateFBButton(FBHelper.Instance.IsLoggedIn());

		TransformUtil.FindComponent<Text>(transform, "bg/txtVer").text = "current. " + Application.version;
		// The user line is shown only once ReqManager holds a positive UID.
		if (ReqManager.Instance.UID > 0)
			TransformUtil.FindComponent<Text>(transform, "bg/txtUser").text = "USER: " + ReqManager.Instance.UID;
		else
			TransformUtil.FindComponent<Text>(transform, "bg/txtUser").gameObject.SetActive(false);
	}

	private void OnClickedUpdate(ButtonHelper btn, Vector2 p)
	{
		Platform.OpenAppstore();
	}

	// 효과음 토글
	private void OnClickedEffect(ButtonHelper btn, Vector2 p)
	{
		SoundManager.Instance.MuteEffect = !SoundManager.Instance.MuteEffect;
		_btnEffect.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteEffect);
	}
	// 배경음악 토글
	private void OnClickedMusic(ButtonHelper btn, Vector2 p)
	{
		SoundManager.Instance.MuteMusic = !SoundManager.Instance.MuteMusic;
		_btnMusic.transform.Find("disabled").gameObject.SetActive(SoundManager.Instance.MuteMusic);
	}

	// 알림 받기
	private void OnClickedNoti(ButtonHelper btn, Vector2 p)
	{
		// Notifications count as on until first changed; the overlay takes the old value because
		// it now reflects the new, opposite state.
		bool oldVal = SaveHelper.Instance.GetBool("PushNotiOn", true);
		SaveHelper.Instance.Put("PushNotiOn", !oldVal);
		_btnNoti.transform.Find("disabled").gameObject.SetActive(oldVal);
		// Turning notifications off also clears pending notifications through Platform.ClearNoti.
		if (!SaveHelper.Instance.GetBool("PushNotiOn"))
		{
			Platform.ClearNoti();
		}
	}

	// 구글 플레이 게임
	private void OnClickedGame(ButtonHelper btn, Vector2 p)
	{
		SocialHelper.Instance.ShowAchievementsUI(true);
	}
	private void OnClickedFacebook(ButtonHelper btn, Vector2 p)
	{
		if (FBHelper.Instance.IsLoggedIn())
		{
			// Logout relabels immediately; the login branch waits for its callback and labels from
			// the real login state, so a cancelled login keeps "connect".
			_btnFacebook.SetAutoDisable(1, true);
			FBHelper.Instance.Logout();
			UpdateFBButton(false);
		}
		else
		{
			FBHelper.Instance.Login(()=> {
				_btnFacebook.SetAutoDisable(1, true);
				UpdateFBButton(FBHelper.Instance.IsLoggedIn());
			});
		}
	}
	private void UpdateFBButton(bool loggedin)
	{
		MultiLangHelper txt = TransformUtil.FindComponent<MultiLangHelper>(_btnFacebook.transform, "txt");
		if (loggedin)
			txt.Code = "connected";
		else
			txt.Code = "connect";
		txt.Refresh();
		_btnFacebook.GetComponent<UIAlignHelper>().Refresh();
	}
	// 문의하기
	private void OnClickedContactUs(ButtonHelper btn, Vector2 p)
	{
		string url = "support@studio.example";
		string subject = MyEscapeURL("");
		string body = "Thank you for contacting 'Little Odd Galaxy' support team!";
		string body2 = body;
		// The body carries UID, device id, user agent and app version; the localized note uses the
		// current language only for Korean, otherwise the "default" one.
		body = body2 + System.Environment.NewLine + "USER ID: "+ ReqManager.Instance.UID;
		body = body + System.Environment.NewLine + "USER ID2: " + ClientInfo.DeviceId;
		body = body + System.Environment.NewLine + "AGENT: " + ClientInfo.UserAgent;
		body = body + System.Environment.NewLine + "APP VER: " + Application.version;
		if (MultiLang.Current == "korean")
			body = body + System.Environment.NewLine + MultiLang.Get("contactus_msg");
		else
			body = body + System.Environment.NewLine + MultiLang.Get("contactus_msg", "default");
		body = MyEscapeURL(body);
		Application.OpenURL("mailto:" + url + "?subject=" + subject + "&body=" + body);
	}
	private string MyEscapeURL(string url)
	{
		return WWW.EscapeURL(url).Replace("+", "%20");
	}
	private void OnClickedLang(ButtonHelper btn, Vector2 p)
	{
		PopupManager.Instance.LoadPopup("language");
	}

	public static SettingsPopup Load()
	{
		return PopupManager.Instance.LoadPopup<SettingsPopup>("settings");
	}
}
