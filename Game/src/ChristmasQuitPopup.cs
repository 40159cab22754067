/*
 * Asks whether to quit and shows the gift icons that would be given up. Started wires the buttons
 * and hides the template icon and shadow, and Init clones one icon and shadow per item once the
 * popup has started. Quit is true after closing only when the quit button was used, since continue
 * and close both clear it. Large gift sprites are cached in a static map.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Events;

public class ChristmasQuitPopup : BasePopup
{
	private static Dictionary<int, Sprite> spriteMap = new Dictionary<int, Sprite>();

	public static Sprite GetSprite(int itemIdx)
	{
		if (spriteMap.ContainsKey(itemIdx))
			return spriteMap[itemIdx];

		// Same caching as ChristmasBlock.GetSprite, but for the large images.
		Sprite s = Common.Instance.LoadResource<Sprite>("prefabs/christmas/img/big_christmasgift_" + (itemIdx + 1).ToString("D2"));
		spriteMap[itemIdx] = s;
		return s;
	}

	public bool Quit;

	private Image _firstIcon;
	private Image _firstShadow;

	private ButtonHelper _btnQuit;
	private ButtonHelper _btnContinue;

	protected override void OnDestroy()
	{
		_firstIcon = null;
		_firstShadow = null;

		_btnQuit = null;
		_btnContinue = null;
		base.OnDestroy();
	}

	protected override void Started()
	{
		Quit = false;

		_btnQuit = TransformUtil.FindComponent<ButtonHelper>(transform, "btnQuit");
		_btnQuit.OnClicked = delegate (ButtonHelper btn, Vector2 p) {
			Quit = true;
			Close();
		};
		_btnContinue = TransformUtil.FindComponent<ButtonHelper>(transform, "btnContinue");
		
		_btnContinue.OnClicked = OnClickedClose;

		_firstIcon = TransformUtil.FindComponent<Image>(transform, "icons/icon");
		_firstIcon.gameObject.SetActive(false);

		_firstShadow = TransformUtil.FindComponent<Image>(transform, "icons/shadow");
		_firstShadow.gameObject.SetActive(false);
	}

	public override void OnReuse()
	{
		base.OnReuse();

		// The buttons are found in Started, so this wiring is deferred through OnStarted.
		OnStarted(delegate {
			_btnQuit.SetAutoDisable();
			_btnContinue.SetAutoDisable();

			CloseButton closeBtn = TransformUtil.FindComponent<CloseButton>(transform, "bg/btnClose");
            closeBtn.OnClicked = OnClickedClose;
            closeBtn.SetAutoDisable();
		});
	}

	public void Init(List<int> items)
	{
		OnStarted(delegate {
			Transform p = transform.Find("icons");
			// Clears clones from an earlier Init and keeps only the two templates.
			for (int i = p.childCount - 1; i >= 0; i--)
			{
				Image im = p.GetChild(i).GetComponent<Image>();
				if (_firstIcon != im && _firstShadow != im)
				{
					TransformUtil.Destroy(p.GetChild(i));
				}				
			}

			// Icons start at (n−1)×−100 and step 144 to the right: for 3 items, x is −200, −56 and
			// 88, with each shadow 84 units below its icon.
			float posX = (items.Count - 1) * -100;
			for (int i = 0; i < items.Count; i++)
			{
				#region Icon
				Image icon = Instantiate(_firstIcon, p);
				icon.gameObject.SetActive(true);
				icon.rectTransform.anchoredPosition = new Vector2(posX, -5);
				icon.sprite = GetSprite(items[i]);
				icon.SetNativeSize();
				#endregion

				#region Shadow
				Image shadow = Instantiate(_firstShadow, p);
				shadow.gameObject.SetActive(true);
				shadow.rectTransform.anchoredPosition = new Vector2(posX, -89);
				posX += 144;
				#endregion
			}
		});
	}

	protected override void OnClickedClose(ButtonHelper btn, Vector2 p)
	{
		Quit = false;

		base.OnClickedClose(btn, p);
	}
}
