using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// One jagged bolt drawn with the LineRenderer on this object (RaycastEffect has three). After
/// Shoot its head runs from Start to End in StartDuration, its tail follows in the last
/// EndDuration of Duration, and the LineTick segments between them jitter every frame.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class Lightning : MonoBehaviourEx
{
	// Sideways jitter of an inner point, as a share of one segment's length.
	const float JITTER = 0.3f;

	public new Vector3 Start;
	public Vector3 End;
	public float StartDuration;
	public float EndDuration;
	public float Duration;
	public int LineTick = 1;

	// OnStartDraw fires when the bolt starts drawing, OnEnded once it is gone; each once per Shoot.
	public UnityAction OnStartDraw;
	public UnityAction OnEnded;

	private LineRenderer _lineRenderer;
	public LineRenderer LineRenderer
	{
		get
		{
			if (_lineRenderer == null)
				_lineRenderer = GetComponent<LineRenderer>();
			return _lineRenderer;
		}
	}

	private bool _playing;
	private float _time;

	public void Shoot()
	{
		_time = 0f;
		_playing = true;
		if (LineRenderer != null)
			LineRenderer.enabled = true;
		Draw();

		var cb = OnStartDraw;
		OnStartDraw = null;
		if (cb != null) cb();
	}

	void Update()
	{
		if (!_playing) return;

		_time += Time.deltaTime;
		if (_time >= Mathf.Max(Duration, StartDuration))
		{
			_playing = false;
			if (LineRenderer != null)
			{
				LineRenderer.positionCount = 0;
				LineRenderer.enabled = false;
			}

			var cb = OnEnded;
			OnEnded = null;
			if (cb != null) cb();
			return;
		}

		Draw();
	}

	private void Draw()
	{
		if (LineRenderer == null) return;

		float head = StartDuration > 0f ? Mathf.Min(_time / StartDuration, 1f) : 1f;
		float tailStart = Duration - EndDuration;
		float tail = EndDuration > 0f ? Mathf.Min(Mathf.Max((_time - tailStart) / EndDuration, 0f), 1f) : 0f;
		if (tail > head) tail = head;

		Vector3 from = Vector3.Lerp(Start, End, tail);
		Vector3 to = Vector3.Lerp(Start, End, head);

		int ticks = Mathf.Max(LineTick, 1);
		Vector3 dir = to - from;
		// Perpendicular in the xy plane, one segment long.
		Vector3 side = new Vector3(-dir.y, dir.x, 0f) * (1f / ticks);

		LineRenderer.positionCount = ticks + 1;
		for (int i = 0; i <= ticks; ++i)
		{
			Vector3 p = from + dir * ((float)i / ticks);
			// The two ends stay put; inner points move sideways at random.
			if (i > 0 && i < ticks)
				p += side * Util.Random(-JITTER, JITTER);
			LineRenderer.SetPosition(i, p);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		OnStartDraw = null;
		OnEnded = null;
		_lineRenderer = null;
	}
}
