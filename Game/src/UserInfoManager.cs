/*
 * Single persistent component that drives UserInfo persistence and server traffic. Awake keeps the
 * first instance across scene loads and destroys duplicates. Once Common.Inited is true, Update
 * saves a dirty profile every frame and uploads changes every 600 seconds of real time, or at once
 * when ForceSendData is set. It polls messages every 900 seconds. Resuming after a pause of more
 * than 3600 seconds logs in again unless the profile is flagged as Abuser.
 */
using UnityEngine;

public class UserInfoManager : MonoBehaviourEx
{
    private static UserInfoManager _instance;
    static public UserInfoManager Instance
    {
        get { return _instance; }
    }

    private float _lastSentTime = 0;
    public bool ForceSendData = false;
    const int UpdateInterval = 10 * 60;	//단위 : sec
    const int GetMsgInterval = 15 * 60;	//단위 : sec

    private float _lastGetMsgTime=0;
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
        else
        {
            if (_instance != this)
            {
                Destroy(gameObject);
                return;
            }
        }
        
        // The first message poll comes one full interval after start.
        _lastGetMsgTime = Time.realtimeSinceStartup;
    }

	private float pausedTime;

	void OnApplicationPause (bool pause) {
        if(pause){
			pausedTime = Time.realtimeSinceStartup;
			// The game's clock at the next start is no earlier than this (Util.NowUnixTimeStamp).
			SaveHelper.Instance.Put(SaveKeys.ClientTime, Util.NowUnixTimeStamp());
        }else{
            
            // pausedTime is cleared only after a long pause, so the value from a short pause is
            // overwritten at the next pause.
            if(pausedTime >0 && Time.realtimeSinceStartup - pausedTime > 3600)
            {
                if(!UserInfo.Instance.Abuser)
                    ReqManager.Instance.Login();
                                    
                pausedTime = 0;
            }
		}
	}


    void Update()
    {

        if (!Common.Inited)
            return;

        if (UserInfo.Instance.Dirty)
            UserInfo.Instance.Save();

        // A timed upload needs both the interval to have passed and a dirty marking after the last
        // upload, because DirtyTime outlives the cleared Dirty flag.
        if ( ForceSendData || (Time.realtimeSinceStartup - _lastSentTime > UpdateInterval && _lastSentTime < UserInfo.Instance.DirtyTime))
        {
            _lastSentTime = Time.realtimeSinceStartup;
            ForceSendData = false;

            ReqManager.Instance.UploadGame(); 
        }

        if (Time.realtimeSinceStartup - _lastGetMsgTime > GetMsgInterval)
        {
            _lastGetMsgTime = Time.realtimeSinceStartup;
            ReqManager.Instance.GetMessages();
            
        }
    }

}
