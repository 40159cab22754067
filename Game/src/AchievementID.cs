/// <summary>
/// Google Play Games achievement ids. The callers still pass the placeholder id
/// "ACHIEVEMENT_ID_PLACEHOLDER", so there is nothing to set up yet.
/// </summary>
public static class AchievementID
{
	public static void InitStatic()
	{
	}
}
