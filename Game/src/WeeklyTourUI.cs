/// <summary>
/// Weekly tournament UI data shared by its popups.
/// </summary>
public class WeeklyTourUI
{
	/// <summary>
	/// Medal sprites of ranks 1 to 3, indexed by rank - 1.
	/// </summary>
	public static string[] MedalSprites = {
		"ui/dailytournament/img_medal_1",
		"ui/dailytournament/img_medal_2",
		"ui/dailytournament/img_medal_3"
	};
}
