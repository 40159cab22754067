/// <summary>
/// A block a ray gun can shoot: OnRaygunAttacked when its bolt lands, OnRaygunAttackReleased just
/// before the block is attacked (or let go).
/// </summary>
public interface IRaygunAttackable
{
	void OnRaygunAttacked();
	void OnRaygunAttackReleased();
}
