using System.Collections;
using System.Collections.Generic;

using Data.Json;
using Systems;

namespace UserInterface {
	/// <summary>
	/// Sends the app's updates one at a time, in the order they were added. A request that fails
	/// drops the rest and logs the user out, since later updates build on it.
	/// </summary>
	public static class RequestQueue {
		static readonly Queue<TeldelixWebRequest<JsonResponse>> s_Queue = new Queue<TeldelixWebRequest<JsonResponse>>();
		static bool s_Sending;

		public static void AddRequest(TeldelixWebRequest<JsonResponse> request) {
			s_Queue.Enqueue(request);
			Flush();
		}

		/// <summary>
		/// Starts sending what is queued, if it is not being sent already.
		/// </summary>
		public static void Flush() {
			if (s_Sending || s_Queue.Count == 0) { return; }
			s_Sending = true;
			CoroutineBehaviour.instance.StartCoroutine(SendQueued());
		}

		public static bool IsEmpty() {
			return !s_Sending && s_Queue.Count == 0;
		}

		static IEnumerator SendQueued() {
			while (s_Queue.Count > 0) {
				TeldelixWebRequest<JsonResponse> request = s_Queue.Dequeue();
				yield return request.SendWebRequest();
				if (request.isError) {
					s_Queue.Clear();
					request.LogOut();
				}
				else if (request.response.error.err_numb != 1) {
					request.ShowError();
				}
			}
			s_Sending = false;
		}
	}
}
