using System;
using UnityEngine;

namespace UserInterface.Generic
{
	// Draws a closed outline as lines of a given width.
	public class LineRendererUI : UnityEngine.UI.Graphic
	{
		[Serializable]
		public struct Line
		{
			public Vector2 start, end;
			public float width;

			public Line(Vector2 start, Vector2 end, float width)
			{
				this.start = start;
				this.end = end;
				this.width = width;
			}
		}

		public Vector2 customOffset;

		Line[] m_Lines = new Line[0];
		public Line[] lines { get { return m_Lines; } }

		// One line from each vertex to the next, the last one closing the outline.
		public void Initialize(Vector2[] vertices, float width)
		{
			m_Lines = new Line[vertices.Length];
			for (int i = 0; i < vertices.Length; i++)
				m_Lines[i] = new Line(vertices[i], vertices[(i + 1) % vertices.Length], width);
		}
	}
}
