// Stand-in for the EasyTouch plug-in: a component whose enabled flag gates the swipes. The example raises a swipe
// with RaiseSwipe; it reaches the listeners only while an enabled EasyTouch is active in the scene.
using System.Collections.Generic;
using UnityEngine;

public class EasyTouch : MonoBehaviour
{
    public enum SwipeType { None, Left, Right, Up, Down }

    public delegate void SwipeStartHandler(Gesture gesture);
    public delegate void SwipeEndHandler(Gesture gesture);

    public static event SwipeStartHandler On_SwipeStart;
    public static event SwipeEndHandler On_SwipeEnd;

    static readonly List<EasyTouch> live = new List<EasyTouch>();

    void Awake() { live.Add(this); }
    void OnDestroy() { live.Remove(this); }

    // One finished swipe: one On_SwipeStart, then one On_SwipeEnd. Returns false when no enabled EasyTouch listens.
    public static bool RaiseSwipe(SwipeType direction)
    {
        live.RemoveAll(e => e == null);
        if (!live.Exists(e => e.isActiveAndEnabled)) return false;
        Gesture gesture = new Gesture { swipe = direction };
        On_SwipeStart?.Invoke(gesture);
        On_SwipeEnd?.Invoke(gesture);
        return true;
    }
}

public class Gesture
{
    public EasyTouch.SwipeType swipe;
}
