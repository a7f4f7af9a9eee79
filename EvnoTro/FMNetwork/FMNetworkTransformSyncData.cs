/*
 * Holds one view's transform for syncing: its ID, ownership flag, sync flags, and position,
 * rotation and local scale.
 */
using UnityEngine;

namespace EvnoTro.FMNetwork
{
    public struct FMNetworkTransformSyncData
    {
        public int viewID;
        public bool isOwner;
        public FMNetworkTransformSyncType syncType;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale;
    }

}
