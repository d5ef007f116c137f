// A plain stand-in for the engine's API, written from OrbitalManager.cs's calls: not the engine.
// Plain state that the host sets (time, input, screen, application), the orthographic camera and
// JSON through System.Text.Json.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; set; }
        public static float time { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string dataPath { get; set; } = "";
        public static bool isPlaying { get; set; }
    }

    public static class Input
    {
        static bool _held;
        static bool _wasHeld;
        static float _scroll;

        public static Vector3 mousePosition { get; set; }

        // Host side: the left button and the wheel as the coming frame sees them.
        public static void BeginFrame(bool leftButtonHeld, float scrollWheel)
        {
            _wasHeld = _held;
            _held = leftButtonHeld;
            _scroll = scrollWheel;
        }

        public static bool GetMouseButtonDown(int button) => button == 0 && _held && !_wasHeld;
        public static bool GetMouseButton(int button) => button == 0 && _held;
        public static bool GetMouseButtonUp(int button) => button == 0 && !_held && _wasHeld;
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? _scroll : 0f;
    }

    // Only the orthographic projection; screen points are pixels from the bottom left.
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;

        // z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.rotation.Inverse().Rotate(position - transform.position);
            return new Vector3((local.x / (orthographicSize * aspect) + 1f) * 0.5f * Screen.width, (local.y / orthographicSize + 1f) * 0.5f * Screen.height, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * orthographicSize * aspect, (position.y / Screen.height * 2f - 1f) * orthographicSize, position.z);
            return transform.position + transform.rotation.Rotate(local);
        }

        // Starts on the camera's plane and points along its forward.
        public Ray ScreenPointToRay(Vector3 position) => new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, 0f)), transform.forward);
    }

    // Public fields of serializable classes and structs, as the engine writes them.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { KeepSerializedFields } }
        };
        static readonly JsonSerializerOptions _pretty = new JsonSerializerOptions(_options) { WriteIndented = true };

        static void KeepSerializedFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                Type t = info.Properties[i].PropertyType;
                if (t.IsGenericType) t = t.GetGenericArguments()[0];
                else if (t.IsArray) t = t.GetElementType();
                bool serialized = t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsDefined(typeof(SerializableAttribute), false);
                if (!(info.Properties[i].AttributeProvider is FieldInfo) || !serialized) info.Properties.RemoveAt(i);
            }
            // Classes without a parameterless constructor still load.
            if (!info.Type.IsValueType && info.Type.GetConstructor(Type.EmptyTypes) == null)
            {
                info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(info.Type);
            }
        }

        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _pretty : _options);

        // Text that is not valid JSON gives null.
        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, _options);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }
}
