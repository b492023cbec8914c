// Stand-in for Unity: RenderSettings (the scene's ambient light, held and never rendered), GeometryUtility (the
// camera's view volume as planes, for the stand-in's orthographic camera, and the box test against them) and
// JsonUtility (public fields of a [Serializable] object to and from JSON, through the framework's
// DataContractJsonSerializer).
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far, each facing into the view volume.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform view = camera.transform;
            Vector3 center = view.position;
            float halfHeight = camera.orthographicSize;
            float halfWidth = halfHeight * camera.aspect;
            planes[0] = new Plane(view.right, center - view.right * halfWidth);
            planes[1] = new Plane(view.right * -1f, center + view.right * halfWidth);
            planes[2] = new Plane(view.up, center - view.up * halfHeight);
            planes[3] = new Plane(view.up * -1f, center + view.up * halfHeight);
            planes[4] = new Plane(view.forward, center + view.forward * camera.nearClipPlane);
            planes[5] = new Plane(view.forward * -1f, center + view.forward * camera.farClipPlane);
        }

        // True unless the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 normal = planes[i].normal;
                float reach = Mathf.Abs(normal.x) * extents.x + Mathf.Abs(normal.y) * extents.y + Mathf.Abs(normal.z) * extents.z;
                if (planes[i].GetDistanceToPoint(center) + reach < 0f) return false;
            }
            return true;
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)serializer.ReadObject(stream);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            var serializer = new DataContractJsonSerializer(obj.GetType());
            using (var stream = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, prettyPrint))
                {
                    serializer.WriteObject(writer, obj);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
