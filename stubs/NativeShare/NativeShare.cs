// Stand-in for the NativeShare plugin (global NativeShare): no share sheet here, the share is logged.
using UnityEngine;

public class NativeShare : MonoBehaviour
{
	static NativeShare _instance;

	public static NativeShare Instance
	{
		get
		{
			if (_instance == null)
			{
				var go = new GameObject("NativeShare");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<NativeShare>();
			}
			return _instance;
		}
	}

	public void Share(string body, string filePath = null, string url = null, string subject = "", string mimeType = "text/html", bool chooser = false, string chooserText = "Select sharing app")
	{
		Debug.Log("[NativeShare] share \"" + subject + "\": " + body + (string.IsNullOrEmpty(filePath) ? "" : " file " + filePath));
	}
}
