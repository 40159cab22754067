/*
 * A pooled lightning effect that draws three bolts, one thick and two thin, between two points.
 * The bolts are tinted with a colour pair chosen by block colour or at random. Duration is set on
 * each reuse and shapes every bolt's timing, and the start-of-drawing and end callbacks go on the
 * thick bolt only.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

public class RaycastEffect : ObjectPoolItem 
{
    #region Const

    /// <summary>
    /// Two colours per block colour: [0] tints the thick bolt and [1] the thin ones. ColorList
    /// holds the same pairs for random picks.
    /// </summary>
    static Dictionary<NormalBlock.ColorType, Color[]> ColorMap = new Dictionary<NormalBlock.ColorType, Color[]>();
    static List<Color[]> ColorList = new List<Color[]>();

    #endregion

    #region Property

    private Lightning _thick, _thin0, _thin1;
    public float Duration;
    public UnityAction OnShot;

    #endregion
    
    #region Base

    static RaycastEffect()
    {
        ColorMap.Add(NormalBlock.ColorType.Blue, new Color[2] { Util.RGBColor(112, 253, 255), Util.RGBColor(94, 155, 255) });
        ColorMap.Add(NormalBlock.ColorType.Green, new Color[2] { Util.RGBColor(146, 255, 160), Util.RGBColor(101, 255, 102) });
        ColorMap.Add(NormalBlock.ColorType.Pink, new Color[2] { Util.RGBColor(255, 146, 243), Util.RGBColor(255, 62, 229) });
        ColorMap.Add(NormalBlock.ColorType.Purple, new Color[2] { Util.RGBColor(137, 138, 255), Util.RGBColor(155, 82, 255) });
        ColorMap.Add(NormalBlock.ColorType.Red, new Color[2] { Util.RGBColor(255, 246, 116), Util.RGBColor(255, 111, 0) });
        ColorMap.Add(NormalBlock.ColorType.White, new Color[2] { Util.RGBColor(255, 255, 255), Util.RGBColor(188, 188, 188) });

        foreach (var kPair in ColorMap)
            ColorList.Add(kPair.Value);
    }
    
    protected override void Started()
    {
        base.Started();
        // The child objects thick, thin0 and thin1 must exist and carry a Lightning component.
        _thick = transform.Find("thick").GetComponent<Lightning>();
        _thin0 = transform.Find("thin0").GetComponent<Lightning>();
        _thin1 = transform.Find("thin1").GetComponent<Lightning>();
    }

    public override void OnReuse()
    {
        base.OnReuse();
        // Time-attack levels shorten bolts to 0.24 s instead of 0.4 s.
        var t = Session.IsTimeAttackLevel() ? 0.6f : 1f;
        Duration = 0.4f * t;
    }
    
    void Shoot(Lightning lightning, Vector3 start, Vector3 end, Color color)
    {
        lightning.OnStarted(() =>
            {
                lightning.Start = start;
                lightning.End = end;
                // t is distance / 3 clamped between Duration and 1; z is dropped by the Vector2
                // conversion. With Duration 0.4, a distance of 1.5 gives t = 0.5, fade times of
                // 0.15 s and 3 line ticks. A distance of 6 caps t at 1, giving 0.3 s and 6 ticks.
                var t = Mathf.Min(Mathf.Max((Mathf.Abs(Vector2.Distance(end, start)) / 3f), Duration), 1f);
                lightning.StartDuration = t * Duration * 3f / 4f;
                lightning.EndDuration = t * Duration * 3f / 4f;
                lightning.Duration = Duration;
                lightning.LineTick = Mathf.CeilToInt(t * 6);
                lightning.LineRenderer.startColor = color;
                lightning.LineRenderer.endColor = color;
                lightning.Shoot();
            });
    }

    public void Shoot(Vector3 start, Vector3 end, NormalBlock.ColorType color = NormalBlock.ColorType.None, UnityAction onEded = null, UnityAction onStarted = null) 
    {
        Color[] c = null;
        if (color == NormalBlock.ColorType.None) {
            c = ColorList [Util.Random (0, ColorList.Count - 1)];
        } else {
            // Dictionary indexer: a colour missing from ColorMap throws KeyNotFoundException.
            c = ColorMap[color];
        }

        _thick.OnStarted(() =>
            {
                _thick.OnStartDraw = onStarted;
                _thick.OnEnded = onEded;
            });

        Shoot(_thick, start, end, c[0]);
        Shoot(_thin0, start, end, c[1]);
        Shoot(_thin1, start, end, c[1]);
    }

    #endregion
}
