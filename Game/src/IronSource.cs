/*
 * Holds IronSource ad-unit names as fixed strings, plus a read-only record of a placement's name,
 * reward name and reward amount.
 */
using System;

public static class IronSourceAdUnits
{
	public static String REWARDED_VIDEO { get { return "rewardedvideo"; } }
	public static String INTERSTITIAL { get { return "interstitial"; } }
	public static String OFFERWALL { get { return "offerwall"; } }
	public static String BANNER { get { return "banner"; } }
}

public class IronSourcePlacement
{
	private String rewardName;
	private int rewardAmount;
	private String placementName;
	
	public IronSourcePlacement (String placementName, String rewardName, int rewardAmount)
	{
		this.placementName = placementName;
		this.rewardName = rewardName;
		this.rewardAmount = rewardAmount;
	}
	
	public String getRewardName()
	{
		return rewardName;
	}
	
	public int getRewardAmount()
	{
		return rewardAmount;
	}
	
	public String getPlacementName()
	{
		return placementName;
	}
	
	/// <summary>
	/// Formats as placementName : rewardName : rewardAmount, for example "Home : Coins : 5".
	/// </summary>
	override public String ToString ()
	{
		return placementName + " : "+rewardName+" : "+rewardAmount;
	}
}
