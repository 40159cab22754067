/*
 * Shows the terms and privacy notice. Two buttons open the terms or privacy page, picking the
 * Korean page when MultiLang.Current is "korean" and the default page otherwise. Accepting sets
 * Session.PrivacyAgreed, asks AdManager to update consent, and closes the popup.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PrivacyPopup : BasePopup
{

	static UnityAction s_onClosed;
	static UnityAction s_onAccepted;
	protected override void Started()
	{
		base.Started();
		transform.FindComponent<Button>("btnTerms").onClick.AddListener(delegate () {
			if (MultiLang.Current == "korean") {
				Application.OpenURL("http://www.puzzle-studio.example/terms_ko.html");
			}
			else {
				Application.OpenURL("http://www.puzzle-studio.example/terms.html");
			}
		});
		transform.FindComponent<Button>("btnPrivacy").onClick.AddListener(delegate () {
			if (MultiLang.Current == "korean") {
				Application.OpenURL("http://www.puzzle-studio.example/privacy_ko.html");
			}
			else {
				Application.OpenURL("http://www.puzzle-studio.example/privacy.html");
			}
		});
		transform.FindComponent<ButtonHelper>("btnAccept").OnClicked = (btn, p) => {
			Session.PrivacyAgreed = true;
			AdManager.UpdateConsent();
			Close(true);
		};
	}
}
