/*
 * Records that the app-update prompt has been shown, then builds and returns the confirm popup. It
 * clears the session flag and saves the time and the latest version before loading the popup. It
 * then fills the description from the localized template using the store name, the saved patch
 * notes and the server version.
 */
using UnityEngine;

public class AppVerConfirmPopup
{
    public static ConfirmPopup Load()
    {
        Session.Instance.appConfirm = false;
        SaveHelper.Instance.Put("appVerPopupTime", Util.NowUnixTimeStamp(), true);
        SaveHelper.Instance.Put("lastAppConfirmVer", ClientInfo.LatestVersion, true);

        ConfirmPopup confirm = PopupManager.Instance.LoadPopup<ConfirmPopup>("appVerConfirm", null, true);
        string storeName = MultiLang.Get("googleplay");

        string patchContent = SaveHelper.Instance.GetString("appVerContent");
        // Patch notes get two line breaks on each side. With no notes, only two line breaks are
        // inserted.
        if(string.IsNullOrEmpty(patchContent))
        {
            patchContent = System.Environment.NewLine + System.Environment.NewLine;
        }
        else
        {
            patchContent = System.Environment.NewLine + System.Environment.NewLine + patchContent + System.Environment.NewLine + System.Environment.NewLine;
        }
        // "$$2" and "$$1" are replaced before the bare "$$", which would otherwise match inside
        // them.
        string desc = MultiLang.Get("update_desc1").Replace("$$2", storeName);
        desc = desc.Replace("$$1", patchContent);
        desc = desc.Replace("$$", SaveHelper.Instance.GetString("serverAppVer"));

        confirm.setText("bg/txt", desc);
        confirm.setText("bg/txtVer", "current. " + Application.version);

        return confirm;
    }
}
