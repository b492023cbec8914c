// Stand-in for Unity: Camera, holding its settings and mapping points orthographically onto the screen.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private float m_aspect = -1f;

        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.AllObjects())
                {
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy)
                    {
                        Camera c = go.GetComponent<Camera>();
                        if (c != null && c.enabled) return c;
                    }
                }
                return null;
            }
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; }
        /// <summary>
        /// Defaults to orthographic, whereas a camera newly added in Unity starts in perspective.
        /// </summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        public Rect pixelRect
        {
            get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); }
        }

        // The screen's aspect until one is set.
        public float aspect
        {
            get { return m_aspect > 0f ? m_aspect : (float)Screen.width / Screen.height; }
            set { m_aspect = value; }
        }

        // The render callbacks of every enabled camera on an active object, once a frame.
        internal static void RaiseRenderCallbacks()
        {
            // Cameras come in the order EnumerateLive yields them, not sorted by depth as Unity
            // renders them.
            foreach (Object o in EnumerateLive(typeof(Camera), false))
            {
                Camera c = (Camera)o;
                if (c.enabled) c.Render();
            }
        }

        // Draws nothing; runs the render callbacks.
        public void Render()
        {
            if (onPreCull != null) onPreCull(this);
            if (onPreRender != null) onPreRender(this);
            if (onPostRender != null) onPostRender(this);
        }

        // Orthographic mapping around the camera's position: orthographicSize is half the view height.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // Unlike Unity, the mapping stays orthographic even when orthographic is false.
            Vector3 local = transform.InverseTransformPoint(position);
            float halfH = orthographicSize;
            float halfW = halfH * aspect;
            return new Vector3(0.5f + local.x / (2f * halfW), 0.5f + local.y / (2f * halfH), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfH = orthographicSize;
            float halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x / Screen.width - 0.5f) * 2f * halfW, (position.y / Screen.height - 0.5f) * 2f * halfH, position.z);
            return transform.TransformPoint(local);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float halfH = orthographicSize;
            float halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, nearClipPlane);
            // The ray always runs parallel to forward, whereas Unity fans a perspective camera's
            // rays out from its position through the point.
            return new Ray(transform.TransformPoint(local), transform.forward);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2
    }
}
