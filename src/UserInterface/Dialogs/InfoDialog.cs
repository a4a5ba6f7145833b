/*
 * A message dialog with one button. The short Create uses the default prefab, and the overload
 * takes any prefab that has an InfoDialog component and both Text fields assigned. The button
 * closes the dialog and then calls the optional callback.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Dialogs {
	public class InfoDialog : Dialog {
		[SerializeField] Text m_txtMessage = null;
		[SerializeField] Text m_txtButton = null;

		Action m_OnCloseCB;

		public static InfoDialog Create(string message, string buttonText, Action onCloseCB = null) {
			return Create("Dialogs/InfoDialog", message, buttonText, onCloseCB);
		}

		/// <summary>
		/// Shows the message in the dialog prefab at prefabPath (e.g. "Dialogs/UserInboxMessageDialog").
		/// </summary>
		public static InfoDialog Create(string prefabPath, string message, string buttonText, Action onCloseCB) {
			// If the prefab lacks the component or its Text fields, the lines below fail with a
			// null reference.
			InfoDialog dialog = Create<InfoDialog>(prefabPath);
			dialog.m_txtMessage.text = message;
			dialog.m_txtButton.text = buttonText;
			dialog.m_OnCloseCB = onCloseCB;
			return dialog;
		}

		public void OnClick_Close() {
			Close();
			// The callback may be null, in which case the dialog just closes.
			m_OnCloseCB?.Invoke();
		}
	}
}
