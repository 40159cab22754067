/*
 * Shows an episode-unlock card: Init loads the episode image, bounces the title in after one
 * second and then pops in the continue button, which closes the popup.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using UnityEngine.Events;

public class UnlockEpisodePopup : BasePopup
{
    protected override void Started()
    {
        // On wider screens with a banner shown, the popup is shrunk before base setup runs: to
        // 0.86 above aspect 0.7, otherwise to 0.9.
        if(Camera.main.aspect > 0.6f && Common.ShowedBanner)
        {
            if (Camera.main.aspect > 0.7f)
            {
                base.transform.localScale = new Vector3(0.86f, 0.86f,1);
            }
            else
            {
                base.transform.localScale = new Vector3(0.9f, 0.9f, 1);
            }
            
        }
        base.Started();

        
    }

    private void OnClickedContinue(ButtonHelper btn, Vector2 p)
    {
        Close();
    }

    public void Init(int episode)
    {
        OnStarted(delegate
        {
            SoundManager.Instance.PlayEffect("episode_intro");

            Image img = TransformUtil.FindComponent<Image>(transform, "Canvas/card/mask/Image");
            img.color = Color.black;
            // Episode 7 loads "ui/album/ep007". The image stays black until the sprite arrives,
            // and the result is ignored if the popup has died in the meantime.
            Common.Instance.LoadResourceAsync<Sprite>("ui/album/ep" + episode.ToString("D3"), delegate(UnityEngine.Object o)
            {
                if (o != null && !IsDead)
                {
                    img.sprite = o as Sprite;
                    img.color = Color.white;
                    transform.Find("Canvas/card").DOScale(new Vector3(1f, 1f, 1f), 0.4f).SetEase(Ease.OutQuart).SetDelay(0.3f);
                }
            });

            Text txt = TransformUtil.FindComponent<Text>(transform, "Canvas/title");
            RectTransform rect = txt.rectTransform;
            rect.gameObject.SetActive(false);

            ButtonHelper btn = TransformUtil.FindComponent<ButtonHelper>(transform, "Canvas/btnContinue");
            btn.OnClicked = OnClickedContinue;
            btn.gameObject.SetActive(false);

            DOVirtual.DelayedCall(1, delegate
            {
                rect.gameObject.SetActive(true);
                SoundManager.Instance.PlayEffect("ending_coin");

                // The title shrinks from 4× to normal size over 0.6 s, and only then does the
                // continue button appear.
                rect.localScale = new Vector3(4, 4, 1);
                rect.DOScale(new Vector3(1f, 1f, 1f), 0.6f).SetEase(Ease.OutBounce).OnComplete(delegate
                {
                    btn.gameObject.SetActive(true);
                    UIAlignHelper align = btn.GetComponent<UIAlignHelper>();
                    // The button's pop-in waits until its UIAlignHelper has started.
                    align.OnStarted(delegate
                    {
                        btn.transform.localScale = new Vector3(0, 0, 1);
                        btn.transform.DOScale(new Vector3(1f, 1f, 1f), 0.4f).SetEase(Ease.OutBack);
                    });
                });
            }).SetTarget(transform);
        });
    }
}
