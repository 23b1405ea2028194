/*
 * Moves an on/off switch knob and swaps its background sprite. On puts the knob at x = -32 and off
 * at x = 32, keeping its y. Toggle sets the state at once, and ToggleAndAnimate slides the knob
 * over 0.25 s with an InOutQuart ease.
 */
using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;

public class ToggleButtonScript : MonoBehaviour {

    public Image background_img;
    public Image switch_img;
    public Sprite onBackground_sprite;
    public Sprite offBackground_sprite;
        
    public void Toggle (bool isOn)
    {
        if (isOn)
        {
            this.SetToggleToOn(false);
        }
        else
        {
            this.SetToggleToOff(false);
        }
    }

    public void ToggleAndAnimate ( bool isOn)
    {
        if (isOn)
        {
            this.SetToggleToOn(true);
        }
        else
        {
            this.SetToggleToOff(true);
        }
    }
    
    public void SetToggleToOn( bool animateTransition = false )
    {
        Vector3 currentPosition = switch_img.rectTransform.anchoredPosition;
        Vector3 newPosition = new Vector3(-32f, currentPosition.y, currentPosition.z);
        // a slide still playing would carry the knob back to the other side
        this.switch_img.rectTransform.DOKill();
        if (animateTransition)
        {
            // The background sprite below changes at once, while the knob is still sliding.
            this.switch_img.rectTransform.DOAnchorPos(newPosition, 0.25f).SetEase(Ease.InOutQuart);
        }
        else
        {
            this.switch_img.rectTransform.anchoredPosition = newPosition;
        }
        this.background_img.sprite = this.onBackground_sprite;
    }
    
    public void SetToggleToOff( bool animateTransition = false )
    {
        Vector3 currentPosition = switch_img.rectTransform.anchoredPosition;
        Vector3 newPosition = new Vector3(32f, currentPosition.y, currentPosition.z);
        // Stops any slide still playing, as when switching on, so the knob is not carried back the
        // other way.
        this.switch_img.rectTransform.DOKill();
        if (animateTransition)
        {
            this.switch_img.rectTransform.DOAnchorPos(newPosition, 0.25f).SetEase(Ease.InOutQuart);
        }
        else
        {
            this.switch_img.rectTransform.anchoredPosition = newPosition;
        }
        this.background_img.sprite = this.offBackground_sprite;
    }
}
