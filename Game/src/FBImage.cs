/*
 * Shows a friend's profile picture from an id-based URL with a 259200-second local expiry, and
 * maps user ids to three placeholder sprites.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FBImage : ExternalImage
{
	private static String[] _defaultSprites = new String[] { "ui/common/img_friend01", "ui/common/img_friend02", "ui/common/img_friend03" };

	public override int ExpireTime => 259200; // 3 days

	public static string getDefaultFriendsSprite(long uid)
	{
			// A negative uid gives a negative remainder. Abs keeps the index in 0..2, so -5 gives
			// index 2.
			int defaultPic = (int)(uid % 3);
			return _defaultSprites[Mathf.Abs(defaultPic)];
	}

	public void SetById(string fbid)
	{
		// One fixed id leaves the image unchanged.
		if (fbid == "soltelio") return;
		OnStarted(()=>
		{
			URL = "https://graph.facebook.com/" + fbid + "/picture?type=square";
		});
	}

  IEnumerator SetURLFromFB(string fbid)
  {
    string url = "https://graph.facebook.com/" + fbid + "/picture?type=square&redirect=0";
    yield return new WaitForEndOfFrame();
  }
}
