/*
 * A fan is a permanent cell that is not an obstacle but blocks from behind, and that launches a
 * carrot each time it is hit.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Fan : CrushableObstacle
{
    private static CryptInt _score = new CryptInt(50);
    public const string ID = "fan";

    public Fan()
    {
    }

    public override int Score
    {
        get
        {
            return _score.Get();
        }
    }

    public override void OnReuse()
    {
        base.OnReuse();
        // Life is set to 999 and SubLife below does nothing, so attacks never wear the fan down.
        Life = 999;
        ResetAni();
    }

    private void ResetAni()
    {
        AniHelper.Play("fan_reset");
    }

    public override bool IsObstacle()
    {
        return false;
    }

    public override bool IsBlockedBack()
    {
        return true;
    }

    protected override void SubLife(string with)
    {
    }

    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
    {
        // 살아있는 캐럿이 없을 때는 캐럿을 발사하지 않는다.
        if (page.Goal.Get("carrot_can") == 0)
            return false;

        return base.OnAttacked(page, attackTime, direction, with, link);
    }

    protected override void OnAfterAttacked(Page page, string with = null)
    {
        // ATTACKED is cleared at once rather than after the open and close animations.
        OffState(States.ATTACKED);

        // 구조물 오픈모션때문에 미리 하팵 제거 되버릴수있으니 딜레이해준다
        DOVirtual.DelayedCall(0.1f, () =>
        {
            // The carrot takes the fan's cell and local position, set just in front on z, and is
            // then removed at once through RemoveSelf.
            var carrot = BlockPool.Instance.GetItem<CarrotCan>("carrot_can", page.transform);
            carrot.Position = Position;
            carrot.transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
            carrot.RemoveSelf(page, false, false);
            SoundManager.Instance.PlayEffect("obstacle_carrot");
        }).SetTarget(transform);

        AniHelper.Play("fan_open");
        // The close animation follows the open animation 0.6 seconds later; both delayed calls are
        // targeted on this transform.
        DOVirtual.DelayedCall(0.6f, () => AniHelper.Play("fan_close")).SetTarget(transform);
    }
}
