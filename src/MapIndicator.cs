/*
 * Bobs a transform up and down without end. The tween moves it 25 local units on Y over 0.5 s and
 * yoyos, and each start first kills any running tween and snaps the transform back to its parent's
 * position.
 */
using UnityEngine;
using DG.Tweening;

public class MapIndicator : MonoBehaviour
{
    public Transform animatedTransform;

    DG.Tweening.Tween tween;

    public void StartAnimation() {
        KillAnimation();
        animatedTransform.position = animatedTransform.parent.position;
        this.tween = animatedTransform.DOLocalMoveY(25, 0.5f).SetLoops(-1, LoopType.Yoyo);
    }

    public void KillAnimation() {
        if(this.tween != null) {
            this.tween.Kill();
            this.tween = null;
            animatedTransform.position = animatedTransform.parent.position;
        }
    }
}
