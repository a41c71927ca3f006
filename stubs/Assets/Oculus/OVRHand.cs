// Plain stand-in for the Oculus Integration's OVRHand: a tracked hand's pinch, confidence and pointer pose, set by the host.
using UnityEngine;

public class OVRHand : MonoBehaviour, OVRSkeleton.IOVRSkeletonDataProvider
{
    public enum Hand { None = -1, HandLeft = 0, HandRight = 1 }
    public enum HandFinger { Thumb = 0, Index = 1, Middle = 2, Ring = 3, Pinky = 4 }
    public enum TrackingConfidence { Low = 0, High = 1 }

    public Hand HandType = Hand.None;

    /// <summary>
    /// Unlike the Oculus OVRHand, where these properties have private setters and follow the
    /// tracking runtime each frame, here they are public and keep whatever the host last set.
    /// </summary>
    public bool IsSystemGestureInProgress { get; set; }
    public bool IsPointerPoseValid { get; set; }
    public float HandScale { get; set; } = 1f;

    readonly bool[] pinching = new bool[5];
    readonly TrackingConfidence[] confidence = new TrackingConfidence[5];
    Transform pointer_pose;

    // the child object "PointerPose" (made if missing) that the host moves
    public Transform PointerPose {
        get {
            if (pointer_pose == null)
                pointer_pose = OVRSkeleton.FindOrMake(transform, "PointerPose");
            return pointer_pose;
        }
    }

    public bool GetFingerIsPinching(HandFinger finger)
    {
        return pinching[(int)finger];
    }

    public TrackingConfidence GetFingerConfidence(HandFinger finger)
    {
        return confidence[(int)finger];
    }

    // host side
    public void SetFinger(HandFinger finger, bool is_pinching, TrackingConfidence finger_confidence)
    {
        pinching[(int)finger] = is_pinching;
        confidence[(int)finger] = finger_confidence;
    }

    OVRSkeleton.SkeletonType OVRSkeleton.IOVRSkeletonDataProvider.GetSkeletonType()
    {
        switch (HandType) {
        case Hand.HandLeft: return OVRSkeleton.SkeletonType.HandLeft;
        case Hand.HandRight: return OVRSkeleton.SkeletonType.HandRight;
        default: return OVRSkeleton.SkeletonType.None;
        }
    }
}
