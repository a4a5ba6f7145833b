using System;

using UnityEngine;
using UnityEngine.UI;

using Data.Json;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Shows the user's messages one at a time; the button goes on to the next, and closes the
	/// inbox after the last.
	/// </summary>
	public class UserInboxDialog : Dialog {
		[SerializeField] Text m_txtTitle = null;
		[SerializeField] Text m_txtBody = null;
		[SerializeField] Text m_txtButton = null;

		UserMessage[] m_Messages;
		int m_Index;
		Action m_OnCloseCB;

		public static UserInboxDialog Create(UserMessage[] messages, Action onCloseCB) {
			UserInboxDialog dialog = Create<UserInboxDialog>("Dialogs/UserInboxDialog");
			dialog.m_Messages = messages;
			dialog.m_OnCloseCB = onCloseCB;
			dialog.ShowMessage(0);
			return dialog;
		}

		void ShowMessage(int index) {
			m_Index = index;
			UserMessage message = m_Messages[index];
			m_txtTitle.text = message.title + " (" + (index + 1) + "/" + m_Messages.Length + ")";
			m_txtBody.text = message.body;
			m_txtButton.text = string.IsNullOrEmpty(message.buttonText) ? "OK" : message.buttonText;
		}

		public void OnClick_Next() {
			if (m_Index + 1 < m_Messages.Length) {
				ShowMessage(m_Index + 1);
				return;
			}
			Close();
			m_OnCloseCB?.Invoke();
		}
	}
}
