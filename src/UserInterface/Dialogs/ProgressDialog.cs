/*
 * Shows a fixed title and a percentage that each frame reads from whichever progress source was
 * set last.
 */
using System;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

using Systems.Networking;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Shows a title and the progress of a web request or of image downloads.
	/// </summary>
	public class ProgressDialog : Dialog {
		[SerializeField] Text m_txtTitle = null;
		[SerializeField] Text m_txtProgress = null;

		Func<float> m_GetProgress;

		public static ProgressDialog Create(string title) {
			ProgressDialog dialog = Create<ProgressDialog>("Dialogs/ProgressDialog");
			dialog.m_txtTitle.text = title;
			return dialog;
		}

		public void SetProgress(UnityWebRequest request) {
			// Averages the two phases, so a finished upload with no download yet reads 50%.
			m_GetProgress = () => (request.uploadProgress + request.downloadProgress) / 2;
		}

		public void SetProgress(ImageDownloader imageDownloader) {
			m_GetProgress = () => imageDownloader.progress;
		}

		void Update() {
			// Stays empty until a source is set; a progress of 0.456 gives RoundToInt(45.6) and
			// shows "46%".
			m_txtProgress.text = m_GetProgress == null ? "" : Mathf.RoundToInt(m_GetProgress() * 100) + "%";
		}
	}
}
