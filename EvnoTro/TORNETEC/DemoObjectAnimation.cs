/*
 * Oscillates the object around its starting position each frame, adding one sine wave per enabled
 * local axis, and tints its material once at startup.
 */
using UnityEngine;

namespace EvnoTro.TORNETEC
{
    public class DemoObjectAnimation : MonoBehaviour
    {
        public bool mx = true;
        public bool my = true;
        public bool mz = true;
        public Vector3 speed = new Vector3(1, 1, 1);
        public Vector3 frequency = new Vector3(1, 1, 1);
        public Color color = Color.red;

        /// <summary>
        /// Set once in Start; each frame's offset is added to this rather than to the current
        /// position, so the motion never drifts.
        /// </summary>
        Vector3 startPos;

        // Start is called before the first frame update
        void Start()
        {
            startPos = transform.position;
            GetComponent<Renderer>().material.color = color;
        }

        // Update is called once per frame
        void Update()
        {
            Vector3 dir = Vector3.zero;
            // A disabled axis multiplies by 0; with frequency 1 the wave repeats every 2 seconds
            // and peaks at speed.x units along the object's current right direction.
            dir += ((mx ? 1 : 0) * Mathf.Sin(Time.realtimeSinceStartup * Mathf.PI * frequency.x) * speed.x) * transform.right;
            dir += ((my ? 1 : 0) * Mathf.Sin(Time.realtimeSinceStartup * Mathf.PI * frequency.y) * speed.y) * transform.up;
            dir += ((mz ? 1 : 0) * Mathf.Sin(Time.realtimeSinceStartup * Mathf.PI * frequency.z) * speed.z) * transform.forward;

            transform.position = startPos + dir;
        }
    }
}
