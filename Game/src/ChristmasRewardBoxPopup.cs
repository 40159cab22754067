/// <summary>
/// Grand prize of the christmas quest, opened when every gift is found: the treasure box with
/// ChristmasQuest.RewardInfo, which is marked as claimed once it is collected.
/// </summary>
public class ChristmasRewardBoxPopup : TreasureBoxPopup
{
	public static ChristmasRewardBoxPopup Load()
	{
		ChristmasRewardBoxPopup popup = PopupManager.Instance.LoadPopup<ChristmasRewardBoxPopup>("christmasRewardBox");
		// Init collects the gift from the server as the box opens, as TreasureBoxPopup does.
		popup.Init(ChristmasQuest.RewardInfo);
		ChristmasQuest.CollectGift();
		return popup;
	}
}
