/*
 * A yes/no dialog made from the "Dialogs/ConfirmDialog" prefab; each button closes it and then
 * passes true for confirm or false for cancel to the callback given to Create.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Dialogs {
	public class ConfirmDialog : Dialog {
		[SerializeField] Text m_txtMessage = null;
		[SerializeField] Text m_txtConfirm = null;

		Action<bool> m_OnCloseCB;

		public static ConfirmDialog Create(string message, string confirmText, Action<bool> onCloseCB) {
			ConfirmDialog dialog = Create<ConfirmDialog>("Dialogs/ConfirmDialog");
			dialog.m_txtMessage.text = message;
			dialog.m_txtConfirm.text = confirmText;
			dialog.m_OnCloseCB = onCloseCB;
			return dialog;
		}

		public void OnClick_Confirm() {
			Close();
			// Destroy in Close takes effect at the end of the frame, so the callback can still use
			// this instance.
			m_OnCloseCB?.Invoke(true);
		}

		public void OnClick_Cancel() {
			Close();
			m_OnCloseCB?.Invoke(false);
		}
	}
}
