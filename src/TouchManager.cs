/*
 * Listens to EasyTouch swipe events while enabled and keeps the last finished swipe in gesture;
 * swipe starts are received but ignored.
 */
using UnityEngine;

public class TouchManager : MonoBehaviour {

	public Gesture gesture;


	public void OnEnable(){
		EasyTouch.On_SwipeStart += On_SwipeStart;
		EasyTouch.On_SwipeEnd +=On_SwipeEnd;
	}

	public void OnDisable(){
		// Unsubscribing in both OnDisable and OnDestroy leaves no handler attached to a disabled
		// or destroyed object.
		EasyTouch.On_SwipeStart -= On_SwipeStart;
		EasyTouch.On_SwipeEnd -=On_SwipeEnd;
	}
	public void OnDestroy(){
		EasyTouch.On_SwipeStart -= On_SwipeStart;
		EasyTouch.On_SwipeEnd -=On_SwipeEnd;

	}

	public void On_SwipeStart(Gesture gesture){

	}

	public void On_SwipeEnd (Gesture g){

		this.gesture=g;
	}


}
