// Plain stand-in for the Oculus Integration's OVRSkeleton: the tracked hand's bones, posed by the host.
using System.Collections.Generic;
using UnityEngine;

public class OVRSkeleton : MonoBehaviour
{
    public enum SkeletonType { None = -1, HandLeft = 0, HandRight = 1 }

    public enum BoneId
    {
        Invalid = -1,
        Hand_WristRoot = 0, Hand_ForearmStub,
        Hand_Thumb0, Hand_Thumb1, Hand_Thumb2, Hand_Thumb3,
        Hand_Index1, Hand_Index2, Hand_Index3,
        Hand_Middle1, Hand_Middle2, Hand_Middle3,
        Hand_Ring1, Hand_Ring2, Hand_Ring3,
        Hand_Pinky0, Hand_Pinky1, Hand_Pinky2, Hand_Pinky3,
        Hand_ThumbTip, Hand_IndexTip, Hand_MiddleTip, Hand_RingTip, Hand_PinkyTip,
        Hand_End,
    }

    public interface IOVRSkeletonDataProvider
    {
        SkeletonType GetSkeletonType();
    }

    List<OVRBone> bones;

    // one bone per BoneId, each the child object "Bones/<BoneId>" (made if missing) that the host moves
    public IList<OVRBone> Bones {
        // The bone list is built on first read from child objects that the host moves. OVRSkeleton
        // fills its list only after the runtime delivers skeleton data, and then poses the bones
        // itself.
        get {
            if (bones == null) {
                bones = new List<OVRBone>();
                Transform root = FindOrMake(transform, "Bones");
                for (var id = BoneId.Hand_WristRoot; id < BoneId.Hand_End; id++)
                    bones.Add(new OVRBone(id, FindOrMake(root, id.ToString())));
            }
            return bones;
        }
    }

    internal static Transform FindOrMake(Transform parent, string name)
    {
        Transform found = parent.Find(name);
        if (found != null)
            return found;
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }
}

public class OVRBone
{
    public OVRSkeleton.BoneId Id { get; }
    public Transform Transform { get; }

    public OVRBone(OVRSkeleton.BoneId id, Transform transform)
    {
        Id = id;
        Transform = transform;
    }
}
