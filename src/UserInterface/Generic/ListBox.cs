/*
 * Keeps its items in order under one toggle group. Turning an item on, whether by the user or
 * through selectedIndex, raises onSelectedItemCB with that item.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Generic {
	/// <summary>
	/// A list of items with toggles; turning an item on, by the user or by selectedIndex,
	/// raises onSelectedItemCB.
	/// </summary>
	public class ListBox : MonoBehaviour {
		[SerializeField] ToggleGroup m_ToggleGroup = null;

		public delegate void OnSelectedItemCallback(ListBoxItem item);
		public event OnSelectedItemCallback onSelectedItemCB;

		readonly List<ListBoxItem> m_Items = new List<ListBoxItem>();

		public int selectedIndex {
			// The first item that is on, or -1 when none is.
			get { return m_Items.FindIndex(item => item.GetComponent<Toggle>().isOn); }
			// An index out of range throws, and an item that is already on raises nothing.
			set { m_Items[value].GetComponent<Toggle>().isOn = true; }
		}

		public void AddItem(ListBoxItem item) {
			item.transform.SetParent(transform);
			Toggle toggle = item.GetComponent<Toggle>();
			toggle.group = m_ToggleGroup;
			toggle.onValueChanged.AddListener((isOn) => {
				// Only turning on raises the event; turning off is silent.
				if (isOn) { onSelectedItemCB?.Invoke(item); }
			});
			m_Items.Add(item);
		}

		public void Clear() {
			foreach (ListBoxItem item in m_Items) {
				Destroy(item.gameObject);
			}
			// The list empties now, while Destroy takes effect at the frame's end.
			m_Items.Clear();
		}

		public ListBoxItem[] GetItems() {
			// A copy, so changing it leaves the list as it is.
			return m_Items.ToArray();
		}
	}
}
