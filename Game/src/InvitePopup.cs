/*
 * A popup with a single invite button that sends an analytics event, tagged with its source and
 * device language, and then opens SocialHelper's invite.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

public class InvitePopup : BasePopup {
	public InvitePopup() {
	}

	protected override void Started() {
		base.Started();

		ButtonHelper btnInvite = transform.FindComponent<ButtonHelper>("bg/btnInvite");
		btnInvite.OnClicked = OnClickedInvite;
	}

	private void OnClickedInvite(ButtonHelper btn, Vector2 p) {
		AnalyticsHelper.Send("Invite", new Dictionary<string,object> {
			{ "From", "InvitePopup" },
			{ "Locale", Application.systemLanguage.ToString() }
		});
		SocialHelper.Instance.Invite();
	}
}
