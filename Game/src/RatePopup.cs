/*
 * Asks the player to rate the app and records the choice in Action. Rating also saves the "brp"
 * flag and opens the store review.
 */
using UnityEngine;
public class RatePopup : BasePopup
{
	public enum UserAction
	{
		Close,
		Later,
		Rate
	}

	/// <summary>
	/// Stays at its default value, Close, unless a button sets it.
	/// </summary>
	public UserAction Action;
	protected override void Started()
	{
		base.Started();
		TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnLater").OnClicked = OnClickedLater;
		TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnConfirm").OnClicked = OnClickedRate;
	}
	private void OnClickedLater(ButtonHelper btn, Vector2 p)
	{
		Action = UserAction.Later;
		AnalyticsHelper.Send("RateAction", "action", "later");
		Close(true);
	}
	private void OnClickedRate(ButtonHelper btn, Vector2 p)
	{
		Action = UserAction.Rate;
		SaveHelper.Instance.Put("brp", true);
		Platform.OpenAppstoreReview();
		AnalyticsHelper.Send("RateAction", "action", "rateAppStore");
		Close(true);
	}
	void Update()
	{
		// Checked every frame. The popup closes itself as soon as PopupManager reports a different
		// last popup.
		if(PopupManager.Instance.GetLastPopup() != this) {
			Close(true);
		}
	}
}
