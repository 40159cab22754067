/*
 * Lets the player pick the game language from five flag buttons and marks the current one with a
 * check. Choosing a language sets MultiLang.Current and reloads the lobby scene behind a loading
 * screen.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

public class LanguagePopup : BasePopup {
	public LanguagePopup() {
	}

	protected override void Started() {
		base.Started();

		InitButton("us", "default");
		InitButton("japan", "japanese");
		InitButton("korea", "korean");
		InitButton("china", "chinese");
		InitButton("rusia", "russian");
	}

	/// <summary>
	/// Stores the language key in the button's UserObject, so one click handler serves all five
	/// buttons. When the key matches MultiLang.Current, the shared check mark moves to 63 units
	/// left of and 10 below that button.
	/// </summary>
	private void InitButton(string path, string lang) {
		var btn = transform.FindComponent<ButtonHelper>(path);
		btn.UserObject = lang;
		btn.OnClicked = OnClickedLang;
		if(MultiLang.Current == lang) {
			var check = transform.FindComponent<RectTransform>("check");
			check.anchoredPosition = btn.RectTransform.anchoredPosition - new Vector2(63, 10);
		}
	}

	private void OnClickedLang(ButtonHelper btn, Vector2 p) {
		string lang = btn.UserObject.ToString();
		// The new language is set before the scene reload, so the reloaded lobby is built with it.
		MultiLang.Current = lang;

		LoadingUI.Instance.ShowLoading(() => {
			Common.Instance.MoveScene("Scenes/lobby");
		});
	}
}
