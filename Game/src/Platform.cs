using UnityEngine;

#if UNITY_ANDROID
#endif


public class Platform
{
    public const string PACKAGE = "com.qualenor.logalaxy";
    public const string APPSTORE_LINK = "market://details?id=" + PACKAGE;
    public const string APPSTORE_URL = "https://play.google.com/store/apps/details?id=" + PACKAGE;
    
    static int _sdkInt = -1;
    
    
    
    
    public static void QuitApplication()
    {
#if UNITY_EDITOR || UNITY_WEBGL
        Application.Quit();
#elif UNITY_ANDROID
        try
        {
            using (AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
                jo.Call<bool>("moveTaskToBack", true);
            }
        }
        catch (System.Exception e)
        {
            Application.Quit();
        }
#else
        Application.Quit();
#endif
    }
    
    public static void OpenAppstore()
    {
#if UNITY_EDITOR || UNITY_WEBGL
        Application.OpenURL(APPSTORE_URL);
#elif UNITY_ANDROID
        var pluginClass = new AndroidJavaClass("com.qualenor.aoslib.Common");
        pluginClass.CallStatic("OpenStore", PACKAGE);
#elif UNITY_IOS
#endif
    }
    
    public static void InitStatic()
    {
#if UNITY_ANDROID
        var pluginClass = new AndroidJavaClass("com.qualenor.aoslib.Common");
        pluginClass.CallStatic("Init");
#endif
    }

    //리뷰페이지로
    public static void OpenAppstoreReview()
    {
        OpenAppstore();
    }
    
    public static void SetNoti(System.TimeSpan span, string title, string msg)
    {
        if(SaveHelper.Instance.GetBool("PushNotiOn", true) == false)
        {
            return;
        }

        LocalNotification.SendNotification(1, span, title, msg, false, false, true, string.Empty, null, "default", new LocalNotification.Action[0]);
        
        if(SaveHelper.Instance.GetBool("firstNoti", true)){
            SaveHelper.Instance.Put("firstNoti", false, true);//한번 뛰워졌으면 그 이후로는 초기화 안함
        }
    }
    
    public static void ClearNoti()
    {
        LocalNotification.CancelNotification(1);
    }
    
    public static string GetInstallReferrer()
    {
#if UNITY_ANDROID
        var pluginClass = new AndroidJavaClass("com.qualenor.aoslib.InstallReferrerReceiver");
        return pluginClass.GetStatic<string>("referrer");
#endif
    
        return string.Empty;
    }
    
    public static float GetDPI()
    {
#if UNITY_ANDROID
        var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        var jActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        var dm = new AndroidJavaObject("android.util.DisplayMetrics");
        jActivity.Call<AndroidJavaObject>("getWindowManager").Call<AndroidJavaObject>("getDefaultDisplay").Call("getMetrics", dm);
        
        return (dm.Get<float>("xdpi") + dm.Get<float>("ydpi")) * 0.5f;
#else
        return Screen.dpi;
#endif
    }

    public static int SDKINT
    {
        get
        {
            if (_sdkInt == -1)
            {
                try
                {
                    using (AndroidJavaClass version = new AndroidJavaClass("android.os.Build$VERSION"))
                    {
                        _sdkInt = version.GetStatic<int>("SDK_INT");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning(e.Message);
                    _sdkInt = 0;
                }
            }

            return _sdkInt;
        }
    }

    public static bool UnderVersion5()
    {
        return SDKINT < 21;//API 21 = LOLLIPOP 5.0
    }


    public static void ShowToast(string msg, bool longLength = false)
    {
#if UNITY_ANDROID
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject context = currentActivity.Call<AndroidJavaObject>("getApplicationContext");
        currentActivity.Call("runOnUiThread", new AndroidJavaRunnable(() =>
        {
            AndroidJavaClass toastClass = new AndroidJavaClass("android.widget.Toast");
            AndroidJavaObject toastMsg = new AndroidJavaObject("java.lang.String", msg);
            string length = longLength ? "LENGTH_LONG" : "LENGTH_SHORT";
            AndroidJavaObject b = toastClass.CallStatic<AndroidJavaObject>("makeText", context, toastMsg, toastClass.GetStatic<int>(length));
            b.Call("show");
        }));
#else
        Debug.Log("* Toast: " + msg);
#endif
    }

    public static bool CheckPackageAppIsPresent(string package)
    {
        try
        {
#if UNITY_ANDROID
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject packmag = currentActivity.Call<AndroidJavaObject>("getPackageManager");
            AndroidJavaObject packageAppList = packmag.Call<AndroidJavaObject>("getInstalledPackages", 0);
            int listCT = packageAppList.Call<int>("size");

            for (int v = 0; v < listCT; v++)
            {
                AndroidJavaObject appInfo = packageAppList.Call<AndroidJavaObject>("get", v);
                string jstr_package = appInfo.Get<string>("packageName");

                if (jstr_package.CompareTo(package) == 0)
                {
                    return true;
                }
            }
#else
            return false;
#endif
        }
        catch (System.Exception e)
        {
            Debug.LogWarning(e.Message);
            return false;
        }

        return false;
    }
    
    public static string GetHash()
    {
#if UNITY_ANDROID
        try
        {
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject packageManager = currentActivity.Call<AndroidJavaObject>("getPackageManager");
            
            AndroidJavaClass pckManagerClass = new AndroidJavaClass("android.content.pm.PackageManager");
            int GET_SIGNATURES = pckManagerClass.GetStatic<int>("GET_SIGNATURES");
            AndroidJavaObject packageInfo = packageManager.Call<AndroidJavaObject>("getPackageInfo", PACKAGE, GET_SIGNATURES);

            AndroidJavaObject[] signatures = packageInfo.Get<AndroidJavaObject[]>("signatures");

            foreach (AndroidJavaObject signature in signatures)
            {
                AndroidJavaClass mdClass = new AndroidJavaClass("java.security.MessageDigest");
                AndroidJavaObject sha = mdClass.CallStatic<AndroidJavaObject>("getInstance", "SHA");

                sha.Call("update", signature.Call<AndroidJavaObject>("toByteArray"));

                AndroidJavaClass baseClass = new AndroidJavaClass("android.util.Base64");

                return System.Text.Encoding.ASCII.GetString(baseClass.CallStatic<byte[]>("encode", sha.Call<AndroidJavaObject>("digest"), 2));
            }

            return string.Empty;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning(e.Message);
            return string.Empty;
        }
#else
        return string.Empty;
#endif
    }
}
