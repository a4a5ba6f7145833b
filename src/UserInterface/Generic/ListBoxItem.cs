/*
 * Instantiates an item prefab with a label and a sub-label, carries any object as userData, and
 * lets callers recolour the text and background.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Generic {
	public class ListBoxItem : MonoBehaviour {
		[SerializeField] Image m_Background = null;
		[SerializeField] Text m_txtLabel = null;
		[SerializeField] Text m_txtSubLabel = null;

		public object userData;

		public static ListBoxItem Create(GameObject prefab, string label, string subLabel = "") {
			// Created without a parent; ListBox.AddItem gives it one.
			ListBoxItem item = Instantiate(prefab).GetComponent<ListBoxItem>();
			item.m_txtLabel.text = label;
			item.m_txtSubLabel.text = subLabel;
			return item;
		}

		public void SetColor(Color textColor, Color backgroundColor) {
			m_txtLabel.color = textColor;
			m_txtSubLabel.color = textColor;
			m_Background.color = backgroundColor;
		}
	}
}
