/*
 * Holds one view's sync state: owner and view IDs, ownership flag, sync type, and position,
 * rotation and local scale.
 */
using UnityEngine;

namespace EvnoTro.FMWebSocket
{
    public struct FMWebsocketViewSyncData
    {
        public string ownerID;
        public int viewID;
        public bool isOwner;
        public FMWebsocketViewSyncType syncType;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale;
    }
}
