using UnityEngine;

/// <summary>
/// Root of the title scene: initialises the game once, asks for the privacy agreement where
/// Session says so, logs in and moves on to the lobby.
/// </summary>
public class TitleUI : MonoBehaviourEx
{
	protected override void Started()
	{
		base.Started();

		Common.InitStatic();
		BlockPool.Instance.Init();
		EffectPool.Instance.Init();
		PopupManager.Instance.Prepare(OnPrepared);
	}

	void OnPrepared()
	{
		if (Session.PrivacyAgreed)
		{
			Login();
			return;
		}

		PrivacyPopup popup = PopupManager.Instance.LoadPopup<PrivacyPopup>("privacy");
		popup.OnClosed = Login;
	}

	void Login()
	{
		// The lobby opens whether or not the server answers: the game plays offline too.
		ReqManager.Instance.Login((res) => {
			// Under maintenance the title waits on the request's popup and tries again when it closes.
			if (ReqManager.ErrorCode(res) == ReqManager.ErrorMaintenance)
			{
				PopupManager.Instance.GetLastPopup().OnClosed = Login;
				return;
			}
			Common.Instance.MoveScene(Common.LobbyScene);
		});
	}
}
