/// <summary>
/// Marks an obstacle that is destroyed over the block below it (Capsule, WoodBox).
/// </summary>
public interface IDestoryableObstacle
{
}
