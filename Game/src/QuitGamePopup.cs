/*
 * Asks whether to leave the level, showing a copy of the current goal icon in the normal or hard
 * layout. Quit is true only when the quit button closed the popup. The continue button and the
 * layout's close button both go through the overridden OnClickedClose, which clears it, so Quit
 * can be read once the popup has closed.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class QuitGamePopup : BasePopup
{
	public bool Quit = false;
	GoalIcon _firstGoalIcon;
	ButtonHelper _btnQuit;
	ButtonHelper _btnContinue;

	protected override void OnDestroy()
	{
		_firstGoalIcon = null;
		_btnQuit = null;
		_btnContinue = null;
		base.OnDestroy();
	}

	protected override void Started()
	{
		base.Started();
		Quit = false;
		_btnQuit = transform.FindComponent<ButtonHelper>("btnQuit");
		_btnQuit.OnClicked = (btn, p) => {
			Quit = true;
			Close(true);
		};
		_btnContinue = transform.FindComponent<ButtonHelper>("btnContinue");
		_btnContinue.OnClicked = OnClickedClose;

		_firstGoalIcon = transform.FindComponent<GoalIcon>("missionbg/goalIcon");
		_firstGoalIcon.gameObject.SetActive(false);
	}

	public override void OnReuse()
	{
		base.OnReuse();
		// The buttons wired in Started are re-armed through OnStarted each time the popup is
		// reused.
		OnStarted(() => {
			_btnQuit.SetAutoDisable();
			_btnContinue.SetAutoDisable();
		});
	}

	public void Init(Config.Goal org, Config.Goal current, bool hardlevel)
	{
		OnStarted(() => {
			var missionRoot = transform.Find("missionbg");
			// Walks the children from last to first and removes every one except the hidden
			// template, then adds one active copy.
			for (int i = missionRoot.childCount - 1; i >= 0; i--) {
				if (_firstGoalIcon != missionRoot.GetChild(i).GetComponent<GoalIcon>()) {
					TransformUtil.Destroy(missionRoot.GetChild(i));
				}
			}
			var missionIcon = GameObject.Instantiate<GoalIcon>(_firstGoalIcon, missionRoot);
			missionIcon.gameObject.SetActive(true);
			GoalIcon.SetIcons(org, current, missionIcon, 40);

			transform.Find("normal").gameObject.SetActive(hardlevel ? false : true);
			transform.Find("hard").gameObject.SetActive(hardlevel ? true : false);
			CloseButton close = null;
			if (hardlevel) {
				close = transform.FindComponent<CloseButton>("hard/btnClose");
			}
			else {
				close = transform.FindComponent<CloseButton>("normal/btnClose");
			}
			close.OnClicked = OnClickedClose;
			close.SetAutoDisable();
		});
	}

	protected override void OnClickedClose(ButtonHelper btn, Vector2 p)
	{
		Quit = false;
		base.OnClickedClose(btn, p);
	}
}
