// A plain stand-in for the engine's API, written from OrbitalManager.cs's calls: not the engine.
// Nothing is drawn: materials, textures and renderers only hold what the script sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object { }

    public enum RenderTextureFormat { ARGBHalf }
    public enum RenderTextureReadWrite { Linear }
    public enum FilterMode { Bilinear }

    public class RenderTexture : Texture
    {
        bool _created;

        /// <summary>
        /// Depth, format and read-write are ignored here, while Unity uses them to set up the
        /// texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// Only a flag is set here, while Unity's Create and Release allocate and free the texture
        /// on the GPU.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }
        public bool IsCreated() => _created;
    }

    // Set values are kept by name so that a host can read them back.
    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }

        public void SetFloat(string propertyName, float value) { _values[propertyName] = value; }
        public void SetInt(string propertyName, int value) { _values[propertyName] = value; }
        public void SetVector(string propertyName, Vector4 value) { _values[propertyName] = value; }
        public void SetColor(string propertyName, Color value) { _values[propertyName] = value; }
        public void SetMatrix(string propertyName, Matrix4x4 value) { _values[propertyName] = value; }
        public void SetVectorArray(string propertyName, Vector4[] values) { _values[propertyName] = values.Clone(); }
        // A value never set reads as 0.
        public float GetFloat(string propertyName) => _values.TryGetValue(propertyName, out object v) ? Convert.ToSingle(v) : 0f;
        public int GetInt(string propertyName) => (int)GetFloat(propertyName);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshCollider : Component { }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) => _positions[index];

        internal override Component Clone()
        {
            var copy = (LineRenderer)base.Clone();
            copy._positions = (Vector3[])_positions.Clone();
            return copy;
        }
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing here, while Unity clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Does nothing here, while Unity draws source into dest through the material pass.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
}
