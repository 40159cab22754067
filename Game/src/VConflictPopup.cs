/*
 * Lets the player settle a save conflict by choosing between the server copy ("prev") and the
 * local copy ("current"), each shown as a toggle with its level and coins. Started fills both
 * rows, pauses the IAP handler and wires the confirm button. OnClickedConfirm then either keeps
 * the local save and uploads it, or, after a second confirmation popup, overwrites local data from
 * the server and reloads the lobby scene. Picking neither toggle, or pressing Escape, only shakes
 * the popup and flashes both toggles to prompt a choice.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class VConflictPopup : BasePopup
{
    ButtonHelper _btnConfirm;

    /// <summary>
    /// Set to true only on the server-data path, just before this popup closes, so code watching
    /// the close can tell that local data was replaced.
    /// </summary>
    public bool VersionChanged;
    protected override void OnDestroy()
    {
        base.OnDestroy();
        _btnConfirm = null;
    }

    /// <summary>
    /// Fills one choice row and turns its toggle off, so the player has to pick a row explicitly.
    /// The "$$" in the "level#" text is replaced by the level, and coins use "n0" grouping, so
    /// 12345 shows as "12,345" in an English culture. Refresh runs after the coin text changes so
    /// the row realigns to the new text width.
    /// </summary>
    void SetData(Transform t, int level, int coin)
    {
        t.GetComponent<Toggle>().isOn = false;
        TransformUtil.FindComponent<MultiLangHelper>(t, "lv").SetText(MultiLang.Get("level#").Replace("$$", level + ""));
        TransformUtil.FindComponent<MultiLangHelper>(t, "coin/coin").SetText(coin.ToString("n0"));
        TransformUtil.FindComponent<UIAlignHelper>(t, "coin").Refresh();
    }

    protected override void Started()
    {
        base.Started();
        // Store purchase handling is switched off while the conflict is open, and the keep-local
        // path turns it back on before closing.
        IAPHelper.Instance.EnabledHandler = false;
        // With no server data, the "prev" row is left as the prefab shows it.
        if (UserInfo.ServerData != null)
        {
            SetData(transform.Find("bg/frame/prev"), UserInfo.ServerData.Level, UserInfo.ServerData.Coin);
        }
        SetData(transform.Find("bg/frame/current"), UserInfo.Instance.Level, UserInfo.Instance.Coin);
        _btnConfirm = TransformUtil.FindComponent<ButtonHelper>(transform, "bg/btnConfirm");
        _btnConfirm.SetAutoDisable(1);
        _btnConfirm.OnClicked = OnClickedConfirm;
        SaveHelper.Instance.Put("showed_tutorial_lobby", true);
        SaveHelper.Instance.Put("stwt", true);
    }

    private void OnClickedConfirm(ButtonHelper btn, Vector2 p)
    {
        Toggle prev = TransformUtil.FindComponent<Toggle>(transform, "bg/frame/prev");
        Toggle current = TransformUtil.FindComponent<Toggle>(transform, "bg/frame/current");
        // With neither option chosen, the code re-arms the button, shakes the popup by 20 units on
        // x and y for half a second and flashes both toggle backgrounds. The color is divided by
        // 255 because Color takes components from 0 to 1.
        if (!current.isOn && !prev.isOn)
        {
            _btnConfirm.SetAutoDisable(1, true);
            transform.DOShakePosition(0.5f, new Vector3(20, 20, 0));
            Util.HighlightColor(TransformUtil.FindComponent<UnityEngine.UI.Image>(prev.transform, "Background"), new Color[2] { new Color(196, 255, 60) / 255, Color.white }, 0.1f, 3);
            Util.HighlightColor(TransformUtil.FindComponent<UnityEngine.UI.Image>(current.transform, "Background"), new Color[2] { new Color(196, 255, 60) / 255, Color.white }, 0.1f, 3);
        }
        else
        {
            if (TransformUtil.FindComponent<Toggle>(transform, "bg/frame/current").isOn)
            {
                // Keeping the local save still adopts the server version number when there is one,
                // then uploads, so the next sync no longer conflicts.
                if (UserInfo.ServerData != null)
                    UserInfo.Instance.Version = UserInfo.ServerData.Version;
                UserInfo.Instance.Save();
                ReqManager.Instance.UploadGame(true);
                // The pending weekly-tour reward is dropped, and rewards are checked again against
                // the kept data.
                Session.Instance.standbyPopup.WtReward = null;
                WeeklyTourManager.CheckRewards(true);
                IAPHelper.Instance.EnabledHandler = true;
                this.Close();
            }
            else
            {
                // Replacing local data waits for the "loadConfirm" popup. A cancel there only
                // re-arms the confirm button, so the player can choose again.
                ConfirmPopup popup = PopupManager.Instance.LoadPopup<ConfirmPopup>("loadConfirm");
                popup.OnClosed = delegate ()
                {
                    if (popup.Confirmed)
                    {
                        if (UserInfo.ServerData != null)
                        {
                            UserInfo.OverrideFromServerData();
                        }
                        Session.Instance.standbyPopup.WtReward = null;
                        WeeklyTourManager.CheckRewards(true);
                        this.VersionChanged = true;
                        this.Close(true, null);
                        // After the close, the lobby scene is loaded behind the loading screen.
                        LoadingUI.Instance.ShowLoading(() =>
                        {
                            Common.Instance.MoveScene("Scenes/lobby");
                        }, false);
                    }
                    else
                    {
                        _btnConfirm.SetAutoDisable(1, true);
                    }
                };
            }
        }
    }

    private void Update()
    {
        // Escape does not close this popup. When it is the top popup and closable, Escape gives
        // the same shake and flash as confirming with no choice.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (PopupManager.Instance.GetLastPopup() == this) {
                if (Closable)
                {
                    _btnConfirm.SetAutoDisable(1, true);
                    transform.DOShakePosition(0.5f, new Vector3(20, 20, 0));
                    Toggle prev = TransformUtil.FindComponent<Toggle>(transform, "bg/frame/prev");
                    Toggle current = TransformUtil.FindComponent<Toggle>(transform, "bg/frame/current");
                    Util.HighlightColor(TransformUtil.FindComponent<UnityEngine.UI.Image>(prev.transform, "Background"), new Color[2] { new Color(196, 255, 60) / 255, Color.white }, 0.1f, 3);
                    Util.HighlightColor(TransformUtil.FindComponent<UnityEngine.UI.Image>(current.transform, "Background"), new Color[2] { new Color(196, 255, 60) / 255, Color.white }, 0.1f, 3);
                } 
            }
        }
    }
}
