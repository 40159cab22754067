/*
 * Shapes the masking around the board. A central sprite mask is sized from MaskSize and the
 * current scale, then offset by the margin. Four strips (top, bottom, left, right) fill the space
 * between the mask's edges and the screen edges, using the screen corners converted into this
 * object's local space. Changing Margin or Scale after start reapplies the layout at once; before
 * start, Started applies it.
 */
using UnityEngine;
using Firebase.Analytics;

public class GlobalBoardMask : MonoBehaviourEx {
  public static Vector2 MaskSize = new Vector2(6.71f, 7.46f);

  private Vector3 _margin;
  private float _bottomMargin;
  private Rect _worldRect = new Rect();
  private Vector2 _scale = Vector2.one;

  public Vector3 Margin {
    get {
      return _margin;
    }

    set {
      _margin = value;

      // Before start, only the value is stored, because Started lays out the mask with it.
      if (IsStarted)
        SetMaskScale(_scale, _margin);
    }
  }

  public Vector2 Scale {
    get {
      return _scale;
    }

    set {
      _scale = value;

      if (IsStarted)
        SetMaskScale(_scale, _margin);
    }
  }

  protected override void Started () {
    base.Started();

    SetMaskScale(_scale, _margin);
  }

  public void SetBottomMargin (float m) {
    _bottomMargin = m;

    SetMaskScale(_scale, _margin);
  }
  
  public void SetMaskScale (Vector2 scale, Vector3 margin) {
    _scale = scale;
    _margin = margin;

    var top = transform.Find("top_3dmask");
    var left = transform.Find("left_3dmask");
    var right = transform.Find("right_3dmask");
    var bottom = transform.Find("bottom_3dmask");

    var screenMask = transform.Find("spriteMask");
    // Local scale holds the board size times 100 times scale, so the rect code below divides by
    // 100 to get local units; with scale 1, y is 746, a half-height of 3.73.
    screenMask.localScale = new Vector3(MaskSize.x * 100 * scale.x, MaskSize.y * 100 * scale.y, 1);
    screenMask.localPosition = margin;

    // The top-right and bottom-left screen corners are mapped into this object's local space, so
    // the strips can be measured against the mask's local edges.
    Vector3 screenPoint = Camera.main.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height));
    screenPoint = transform.InverseTransformPoint(screenPoint);
    Vector3 worldPoint = Camera.main.ScreenToWorldPoint(new Vector3(0, 0));
    worldPoint = transform.InverseTransformPoint(worldPoint);

    var rect = new Rect();

    rect.x = 0;
    rect.width = screenMask.localScale.x / 100;
    // The top strip spans from the mask's top edge to the screen top and is centred between them.
    // With screen top 5 and mask centre 0, height is 5 - 3.73 = 1.27 and y is 5 - 0.635 = 4.365.
    rect.height = screenPoint.y - (screenMask.localPosition.y + screenMask.localScale.y / 100 * 0.5f);
    rect.y = screenPoint.y - rect.height * 0.5f;
    // A strip is hidden when the mask reaches or passes that screen edge, which leaves a zero or
    // negative height.
    top.gameObject.SetActive(rect.height > 0);
    top.localPosition = new Vector3(rect.x, rect.y, 1);
    top.localScale = new Vector3(rect.width, rect.height, 1);

    rect.x = 0;
    rect.width = screenMask.localScale.x / 100;
    // The bottom strip mirrors the top one, from the screen bottom up to the mask's lower edge.
    rect.height = screenMask.localPosition.y - screenMask.localScale.y / 100 * 0.5f - worldPoint.y;
    rect.y = worldPoint.y + rect.height * 0.5f;
    bottom.gameObject.SetActive(rect.height > 0);
    bottom.localPosition = new Vector3(rect.x, rect.y, 1);
    bottom.localScale = new Vector3(rect.width, rect.height, 1);

    // The side strips take the mask's full height and span horizontally from a screen edge to the
    // mask's side edge.
    rect.width = screenMask.localPosition.x - screenMask.localScale.x / 100 * 0.5f - worldPoint.x;
    rect.x = worldPoint.x + rect.width * 0.5f;
    rect.height = screenMask.localScale.y / 100;
    rect.y = 0;
    left.gameObject.SetActive(rect.height > 0);
    left.localPosition = new Vector3(rect.x, rect.y, 1);
    left.localScale = new Vector3(rect.width, rect.height, 1);

    rect.width = screenPoint.x - (screenMask.localPosition.x + screenMask.localScale.x / 100 * 0.5f);
    rect.x = screenPoint.x - rect.width * 0.5f;
    rect.height = screenMask.localScale.y / 100;
    rect.y = 0;
    right.gameObject.SetActive(rect.height > 0);
    right.localPosition = new Vector3(rect.x, rect.y, 1);
    right.localScale = new Vector3(rect.width, rect.height, 1);
  }
}
