// Stand-in for the UnityEngine components the hub scripts touch: renderers as plain data
// (Material, MeshRenderer, SpriteRenderer, Sprite, LineRenderer) and Collider as an axis-aligned
// box whose trigger contacts EngineLoop reports. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Color color { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        private Material m_material;

        public Material sharedMaterial { get; set; }

        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            get => m_material ??= new Material { name = sharedMaterial?.name, color = sharedMaterial?.color ?? default };
            set => m_material = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> m_liPositions = new List<Vector3>();

        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => m_liPositions.Count;
            set
            {
                while (m_liPositions.Count < value) m_liPositions.Add(Vector3.zero);
                m_liPositions.RemoveRange(value, m_liPositions.Count - value);
            }
        }

        public void SetPosition(int _iIndex, Vector3 _v3Position) => m_liPositions[_iIndex] = _v3Position;

        public void SetPositions(Vector3[] _arPositions)
        {
            for (int i = 0; i < _arPositions.Length && i < m_liPositions.Count; i++)
            {
                m_liPositions[i] = _arPositions[i];
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Bounds bounds => new Bounds(transform.position, size);
    }
}
