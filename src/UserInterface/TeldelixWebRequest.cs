using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

using Data.Json;
using Data.User;
using UserInterface.Dialogs;

namespace UserInterface {
	/// <summary>
	/// A POST of a JsonRequest (as the form field "json", with any file sections) to the web API,
	/// and its JSON answer. A request that fails can be retried by the user when canUserRetry; an
	/// answer that the session is no longer valid (HTTP 401) logs the user out unless
	/// ignoreFatalErrors.
	/// </summary>
	public class TeldelixWebRequest<T> where T : JsonResponse {
		public bool canUserRetry = true;
		public bool ignoreFatalErrors;

		public UnityWebRequest request { get; private set; }
		public T response { get; private set; }

		public bool isNetworkError { get { return request.isNetworkError; } }
		public bool isHttpError { get { return request.isHttpError; } }
		public bool isError { get { return isNetworkError || isHttpError || response == null; } }
		public string error { get { return request.error ?? "The answer could not be read."; } }
		public long responseCode { get { return request.responseCode; } }

		readonly string m_Url;
		readonly List<IMultipartFormSection> m_Form = new List<IMultipartFormSection>();

		public TeldelixWebRequest(string url, JsonRequest jsonRequest, params IMultipartFormSection[] fileSections) {
			m_Url = url;
			m_Form.Add(new MultipartFormDataSection("json", JsonUtility.ToJson(jsonRequest)));
			m_Form.AddRange(fileSections);
			request = UnityWebRequest.Post(url, m_Form);
		}

		public IEnumerator SendWebRequest() {
			while (true) {
				yield return request.SendWebRequest();
				if (!isNetworkError && !isHttpError) {
					try { response = JsonUtility.FromJson<T>(request.downloadHandler.text); }
					catch (System.Exception e) { Debug.LogWarning("Unreadable answer from " + m_Url + ": " + e.Message); }
				}
				if (!isError || !canUserRetry || responseCode == 401) { break; }

				bool? retry = null;
				ConfirmDialog.Create(AppConstants.errorPrefix + "The server could not be reached.\n\nDetails: " + error, "Retry", (didConfirm) => { retry = didConfirm; });
				yield return new WaitUntil(() => retry != null);
				if (retry == false) { break; }
				request = UnityWebRequest.Post(m_Url, m_Form);
			}

			if (responseCode == 401 && !ignoreFatalErrors) { LogOut(); }
		}

		public void ShowError() {
			string details = isError ? error : response.error.err_desc + " (code " + response.error.err_numb + ")";
			InfoDialog.Create(AppConstants.errorPrefix + "The request failed.\n\nDetails: " + details, "OK", null);
		}

		/// <summary>
		/// Ends the session here and goes back to the login screen, once: a session already ended
		/// (by this answer's 401) is left as it is.
		/// </summary>
		public void LogOut() {
			if (!UserProfile.currentUser.isLoggedIn) { return; }
			Debug.LogWarning("Logged out: " + error);
			UserProfile.currentUser.LogOut();
			SceneManager.LoadScene("Login");
		}
	}
}
