// Stand-in for Unity's LineRenderer and TrailRenderer (not the real engine): they hold their points and settings.
using System;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = { Vector3.zero, Vector3.forward };

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, value);
        }

        /// <summary>
        /// An index outside the positions throws IndexOutOfRangeException in this stub, where Unity
        /// logs an error and carries on.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }
}
