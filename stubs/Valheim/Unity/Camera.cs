// Stand-in for Unity's Camera: nothing is drawn; Camera.main is the enabled camera on an active object tagged
// "MainCamera" (else the first enabled one); ScreenPointToRay uses a pinhole projection with the
// vertical fieldOfView over a 1920 x 1080 screen.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float aspect => (float)Screen.width / Screen.height;
        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).Where(c => c.enabled).ToArray();
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }
        private Vector3 ViewDirection(Vector3 screen)
        {
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new((screen.x / Screen.width * 2 - 1) * tan * aspect, (screen.y / Screen.height * 2 - 1) * tan, 1);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 local = ViewDirection(pos);
            return new Ray(transform.position + transform.rotation * (local * nearClipPlane), transform.rotation * local);
        }
    }
}
