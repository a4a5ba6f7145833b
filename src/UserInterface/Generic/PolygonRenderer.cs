using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Generic {
	/// <summary>
	/// A filled polygon, drawn (by the engine stand-in's plain renderer) as its rect: the
	/// polygon's bounds shifted by customOffset.
	/// </summary>
	public class PolygonRenderer : Image {
		Vector2[] m_Vertices = new Vector2[0];
		Vector2 m_CustomOffset;

		public Vector2 customOffset {
			get { return m_CustomOffset; }
			set { m_CustomOffset = value; UpdateRect(); }
		}
		public Vector2 offset { get { return m_CustomOffset; } }

		public void Initialize(Vector2[] vertices, int[] triangles, Vector2[] uvs, Texture texture) {
			m_Vertices = vertices;
			UpdateRect();
		}

		void UpdateRect() {
			if (m_Vertices.Length == 0) { return; }
			Vector2 min = m_Vertices[0], max = min;
			foreach (Vector2 v in m_Vertices) {
				min = new Vector2(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y));
				max = new Vector2(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y));
			}
			rectTransform.localPosition = (min + max) / 2 + m_CustomOffset;
			rectTransform.sizeDelta = max - min;
		}
	}
}
