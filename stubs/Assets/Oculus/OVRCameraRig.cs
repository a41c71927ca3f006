// Plain stand-in for the Oculus Integration's OVRCameraRig: the head and hand anchors, posed by the host.
using UnityEngine;

public class OVRCameraRig : MonoBehaviour
{
    public Transform trackingSpace;
    public Transform centerEyeAnchor;
    public Transform leftHandAnchor;
    public Transform rightHandAnchor;

    void Awake()
    {
        EnsureGameObjectIntegrity();
    }

    // creates the anchors that are not set: TrackingSpace/{CenterEyeAnchor,LeftHandAnchor,RightHandAnchor}
    public void EnsureGameObjectIntegrity()
    {
        if (trackingSpace == null)
            trackingSpace = OVRSkeleton.FindOrMake(transform, "TrackingSpace");
        if (centerEyeAnchor == null) {
            centerEyeAnchor = OVRSkeleton.FindOrMake(trackingSpace, "CenterEyeAnchor");
            if (centerEyeAnchor.GetComponent<Camera>() == null)
                centerEyeAnchor.gameObject.AddComponent<Camera>();
        }
        if (leftHandAnchor == null)
            leftHandAnchor = OVRSkeleton.FindOrMake(trackingSpace, "LeftHandAnchor");
        if (rightHandAnchor == null)
            rightHandAnchor = OVRSkeleton.FindOrMake(trackingSpace, "RightHandAnchor");
    }
}
