using System;
using System.Collections;

using UnityEngine;
using UnityEngine.Networking;

namespace Systems.Networking {
	/// <summary>
	/// Downloads images one after another and hands each to its request's callback. An image that
	/// fails is logged and skipped; the completion callback runs once all have been tried.
	/// </summary>
	public class ImageDownloader {
		public class Request {
			public string url;
			public Action<Texture2D> onDownloaded;

			public Request(string url, Action<Texture2D> onDownloaded) {
				this.url = url;
				this.onDownloaded = onDownloaded;
			}
		}

		readonly Request[] m_Requests;
		readonly MonoBehaviour m_Host;
		readonly Action<ImageDownloader> m_OnCompleteCB;
		int m_DoneCount;

		public float progress { get { return m_Requests.Length == 0 ? 1 : (float)m_DoneCount / m_Requests.Length; } }

		public ImageDownloader(Request[] requests, MonoBehaviour host, Action<ImageDownloader> onCompleteCB) {
			m_Requests = requests;
			m_Host = host;
			m_OnCompleteCB = onCompleteCB;
		}

		public void DownloadImages() {
			m_Host.StartCoroutine(Download());
		}

		IEnumerator Download() {
			foreach (Request request in m_Requests) {
				UnityWebRequest webRequest = UnityWebRequest.Get(request.url);
				yield return webRequest.SendWebRequest();

				Texture2D texture = new Texture2D(2, 2);
				if (webRequest.isNetworkError || webRequest.isHttpError || !texture.LoadImage(webRequest.downloadHandler.data)) {
					Debug.LogWarning("Image not downloaded: " + request.url + " " + webRequest.error);
				}
				else {
					request.onDownloaded(texture);
				}
				m_DoneCount++;
			}
			m_OnCompleteCB?.Invoke(this);
		}
	}
}
