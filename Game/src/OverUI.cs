/*
 * A single overlay that shows a tutorial message panel with an optional confirm or skip button.
 * The first instance registers itself as Instance, and any later copy destroys its own GameObject
 * in Awake. ShowTutorialMessage refreshes the localized child labels, fills in the text, button
 * label and click callback, and sizes the panel for whether a button is shown. HideTutorialMessage
 * simply deactivates that panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;

public class OverUI : MonoBehaviourEx
{
    static OverUI _instance;
    public static OverUI Instance { get { return _instance; } }

    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
    }

    protected override void Started()
    {
        base.Started();
        if (_instance != this) return;
    }

    void OnChangedLang()
    {
        // The search includes inactive children, so the hidden panel's labels are refreshed too.
        var objs = transform.GetComponentsInChildren<MultiLangHelper>(true);
        for (int i = 0; i < objs.Length; i++)
        {
            objs[i].Refresh();
        }
    }

    public RectTransform ShowTutorialMessage(string msg, ButtonType btnType = ButtonType.None, UnityAction btnCallback = null)
    {
        OnChangedLang();
        RectTransform rt = TransformUtil.FindComponent<RectTransform>(transform, "tutorialMessage");
        rt.gameObject.SetActive(true);

        Text t = TransformUtil.FindComponent<Text>(rt, "msg");
        t.text = msg;

        var btn = TransformUtil.FindComponent<ButtonHelper>(rt, "btnConfirm");
        // Any type above None shows the button. OK gets the OK label, and every other type gets
        // the skip label.
        btn.gameObject.SetActive(btnType > ButtonType.None);
        if(btnType > ButtonType.None)
        {
            var btnText = TransformUtil.FindComponent<MultiLangHelper>(btn.transform, "txt");
            if(btnType == ButtonType.OK)
            {
                btnText.SetText(MultiLang.Get("confirm_ok"));
            }
            else
            {
                btnText.SetText(MultiLang.Get("skip"));
            }
        }
        
        // Without a callback, any earlier handler is cleared, so a reused button cannot fire a
        // stale action.
        if (btnCallback != null)
        {
            btn.SetAutoDisable(1, true);
            btn.OnClicked = (ButtonHelper b, Vector2 p) =>
            {
                if (btnCallback != null) btnCallback();
            };
        }
        else
        {
            btn.OnClicked = null;
        }

        Vector2 anchor = t.rectTransform.anchoredPosition;
        // With a button the panel is 250 tall and the text moves up 38 to make room. Without one
        // it is 200 tall with the text centred. The panel is then re-anchored to the centre, and
        // it is returned so callers can position it.
        if (btnType > ButtonType.None)
        {
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 250f);
            anchor.y = 38f;
            t.rectTransform.anchoredPosition = anchor;
        }
        else
        {
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 200);
            anchor.y = 0f;
            t.rectTransform.anchoredPosition = anchor;
        }
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);

        return rt;
    }

    public void HideTutorialMessage()
    {
        transform.Find("tutorialMessage").gameObject.SetActive(false);
    }

    public enum ButtonType
    {
        None = 0,
        OK = 1,
        Skip = 2
    }
}
