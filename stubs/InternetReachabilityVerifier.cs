// Stand-in for the InternetReachabilityVerifier asset: a component that says whether the internet is reachable.
// It makes no request: the net counts as verified whenever Application.internetReachability says reachable
// (StandInSettings.Online). Instance is never null: the first use creates the object holding it.
using UnityEngine;

public class InternetReachabilityVerifier : MonoBehaviour
{
    public enum Status { Offline, NetVerified }

    static InternetReachabilityVerifier instance;

    public static InternetReachabilityVerifier Instance
    {
        get
        {
            if (instance == null)
                instance = new GameObject("InternetReachabilityVerifier", typeof(InternetReachabilityVerifier)).GetComponent<InternetReachabilityVerifier>();
            return instance;
        }
    }

    public Status status
    {
        get { return Application.internetReachability == NetworkReachability.NotReachable ? Status.Offline : Status.NetVerified; }
    }

    void Awake()
    {
        if (instance == null)
            instance = this;
    }
}
