/*
 * Lets a user place a background image under a facility view by panning, zooming, rotating and
 * switching display options, then save it to the server or delete it there. SetFacility binds the
 * facility and its renderer and leaves edit mode. Turning the edit toggle on checks permissions,
 * then either copies the stored background settings into a working copy or asks the user for an
 * image file. While editing, Update turns mouse, keyboard and touch input into changes to that
 * working copy and pushes each change to the renderer as a preview. Save and delete lock the
 * parent CanvasGroup and send their request from a coroutine once RequestQueue is empty; on
 * success they update the user's background dictionary and the renderer, then leave edit mode.
 */
namespace UserInterface.Facility
{
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.EventSystems;
	using Crosstales.FB;
	using System.IO;
	using UnityEngine.Networking;
	using Data.Json;
	using Data.User;
	using UserInterface;
	using UserInterface.Client;
	using UserInterface.Dialogs;
	
	public sealed class BackgroundEditMode : MonoBehaviour
	{
		[SerializeField]
		private Toggle m_ToggleEditMode;
		[SerializeField]
		private GameObject m_EditModeContainer;
		[SerializeField]
		private Button m_btnDelete;

		[SerializeField]
		private Toggle m_ToggleShowSafetyMargin;
		[SerializeField]
		private Toggle m_ToggleShowWalls;
		[SerializeField]
		private Toggle m_ToggleCropToInterior;

		UserFacility m_CurrentUserFacility;
		FacilityRenderer m_CurrentFacilityRenderer;
		bool m_EditModeEnabled;
		/// <summary>
		/// Raw bytes of a picked .jpg file, kept so the upload can use them when they are smaller
		/// than a fresh JPEG encoding; null for other files.
		/// </summary>
		byte[] m_OriginalBackgroundBytes;
		Texture2D m_BackgroundTexture;
		/// <summary>
		/// Working copy that input and toggles change; the facility's stored backgroundMeta is only
		/// touched by a successful save.
		/// </summary>
		UserFacilityBackground m_EditBackgroundMeta;

		private void Awake()
		{
			// The edit controls stay hidden until SetEditMode(true).
			m_EditModeContainer.SetActive(false);
		}

		public void SetFacility(UserFacility userFacility, FacilityRenderer facilityRenderer = null)
		{
			m_CurrentUserFacility = userFacility;
			m_CurrentFacilityRenderer = facilityRenderer;

			// Binding a facility always ends edit mode, which also drops any picked but unsaved
			// image.
			SetEditMode(false);
		}

		public void OnChanged_EditMode(bool isOn)
		{
			// With no facility bound, the toggle is forced back off.
			if (m_CurrentUserFacility == null)
			{
				SetEditMode(false);
				return;
			}

			// These checks run for both on and off changes; a failed check reverts the toggle
			// through SetEditMode(false).
			if (!UserProfile.currentUser.HasPermission(UserPermission.TruView))
			{
				InfoDialog.Create(
					AppConstants.infoPrefix + "Your access level does not include TruView.",
					"OK",
					null
				);
				SetEditMode(false);
				return;
			}

			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
			{
				InfoDialog.Create(
					AppConstants.infoPrefix + "You do not have permission to edit facilities.",
					"OK",
					null
				);
				SetEditMode(false);
				return;
			}

			if (isOn)
			{
				if (m_CurrentUserFacility.hasBackground)
				{
					// Copying the stored settings lets Cancel restore the view from backgroundMeta
					// untouched.
					m_EditBackgroundMeta = new UserFacilityBackground(m_CurrentUserFacility.backgroundMeta);
					SetEditMode(true);
				}
				else
				{
					// AskUserForBackground enters edit mode itself, and only if an image loads.
					AskUserForBackground();
				}
			}
			else
			{
				// Re-applying the stored settings throws away the preview.
				m_CurrentFacilityRenderer.SetBackground(m_CurrentUserFacility.backgroundMeta);
				SetEditMode(false);
			}
		}

		private void SetEditMode(bool isOn)
		{
			m_EditModeEnabled = isOn;
			if (!isOn)
			{
				// An image picked but not saved is dropped, so no later save sends it.
				m_BackgroundTexture = null;
				m_OriginalBackgroundBytes = null;
			}
			// The renderer is disabled while editing and enabled again when editing ends.
			if (m_CurrentFacilityRenderer != null)
				m_CurrentFacilityRenderer.interactable = !isOn;
			// Setting the toggle without notify keeps OnChanged_EditMode from being called again.
			m_ToggleEditMode.SetIsOnWithoutNotify(isOn);
			RefreshUI();
		}

		private void RefreshUI()
		{
			m_EditModeContainer.SetActive(m_EditModeEnabled);
			if (m_EditModeEnabled)
			{
				// Delete is enabled only for a stored background; a freshly picked image has not
				// been saved yet.
				m_btnDelete.interactable = m_CurrentUserFacility.hasBackground;

				if (m_CurrentUserFacility.hasBackground)
				{
					m_ToggleShowSafetyMargin.SetIsOnWithoutNotify(m_CurrentUserFacility.backgroundMeta.showSafetyMargin);
					m_ToggleShowWalls.SetIsOnWithoutNotify(m_CurrentUserFacility.backgroundMeta.showWalls);
					m_ToggleCropToInterior.SetIsOnWithoutNotify(m_CurrentUserFacility.backgroundMeta.cropToInterior);
				}
				else
				{
					// A new background starts with all three options on.
					m_ToggleShowSafetyMargin.SetIsOnWithoutNotify(true);
					m_ToggleShowWalls.SetIsOnWithoutNotify(true);
					m_ToggleCropToInterior.SetIsOnWithoutNotify(true);
				}

				m_ToggleShowSafetyMargin.interactable = true;
				m_ToggleShowWalls.interactable = true;
				// Ramps force safety margin and walls off and lock those toggles.
				if (m_CurrentUserFacility.type == UserFacility.FacilityType.Ramp)
				{
					m_ToggleShowSafetyMargin.SetIsOnWithoutNotify(false);
					m_ToggleShowWalls.SetIsOnWithoutNotify(false);
					m_ToggleShowSafetyMargin.interactable = false;
					m_ToggleShowWalls.interactable = false;
				}

				// The working copy takes the toggle states after the ramp override, so the preview
				// matches the UI. m_EditBackgroundMeta must already exist here; both callers that
				// enable edit mode set it first.
				m_EditBackgroundMeta.showSafetyMargin = m_ToggleShowSafetyMargin.isOn;
				m_EditBackgroundMeta.showWalls = m_ToggleShowWalls.isOn;
				m_EditBackgroundMeta.cropToInterior = m_ToggleCropToInterior.isOn;
				m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
			}
		}

		/// <summary>
		/// Each option handler changes one flag on the working copy and redraws the preview.
		/// </summary>
		public void OnChanged_ShowSafetyMargin(bool isOn)
		{
			m_EditBackgroundMeta.showSafetyMargin = isOn;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		public void OnChanged_ShowWalls(bool isOn)
		{
			m_EditBackgroundMeta.showWalls = isOn;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		public void OnChanged_CropToInterior(bool isOn)
		{
			m_EditBackgroundMeta.cropToInterior = isOn;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		public void OnClick_Cancel()
		{
			m_CurrentFacilityRenderer.SetBackground(m_CurrentUserFacility.backgroundMeta);
			SetEditMode(false);
		}

		public void OnClick_Save()
		{
			SaveBackground();
		}

		void AskUserForBackground()
		{
			var extensions = new[] {
				new ExtensionFilter("Image Files", "jpg", "png"),
			};

			var path = FileBrowser.Instance.OpenSingleFile("Select Background", "", "", extensions);

			// An empty path means the dialog was cancelled.
			if (string.IsNullOrEmpty(path))
			{
				SetEditMode(false);
				return;
			}

			if (!File.Exists(path))
			{
				InfoDialog.Create(
					AppConstants.errorPrefix + "File does not exist.",
					"OK",
					null
				);
				Debug.LogWarning("File not found: " + path);
				SetEditMode(false);
				return;
			}

			var fileBytes = File.ReadAllBytes(path);
			// The 2x2 size is a placeholder; LoadImage resizes the texture to the image's
			// dimensions.
			var tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
			var texLoaded = tex.LoadImage(fileBytes);
			if (!texLoaded)
			{
				// A texture that failed to load is destroyed so it does not linger.
				Destroy(tex);
				InfoDialog.Create(
					AppConstants.errorPrefix + "Could not load image.",
					"OK",
					null
				);
				SetEditMode(false);
				return;
			}

			// Clamp keeps edge pixels from repeating around the image.
			tex.wrapMode = TextureWrapMode.Clamp;

			m_BackgroundTexture = tex;
			// Only .jpg bytes are kept because the upload is always JPEG; a .png, or a .jpeg
			// extension, is always re-encoded.
			if (Path.GetExtension(path).ToLower() == ".jpg")
				m_OriginalBackgroundBytes = fileBytes;
			else
				m_OriginalBackgroundBytes = null;

			// SetBackground must run before SetEditMode(true) because RefreshUI writes into the
			// working copy that SetBackground creates.
			SetBackground(tex);
			SetEditMode(true);
		}

		void SetBackground(Texture2D bgTexture)
		{
			// A new image starts from fresh settings with default position and rotation.
			m_EditBackgroundMeta = new UserFacilityBackground();
			m_EditBackgroundMeta.facilityID = m_CurrentUserFacility.id;

			// Calculate minimum scale
			float minScaleX = m_CurrentUserFacility.GetWidth() / bgTexture.width;
			float minScaleY = m_CurrentUserFacility.GetHeight() / bgTexture.height;
			// The smaller ratio wins so the whole image fits inside the facility; ratios of 0.5
			// for width and 0.25 for height give 0.25, so the image height matches the facility
			// and its width stays inside it.
			m_EditBackgroundMeta.scale = (minScaleX < minScaleY) ? minScaleX : minScaleY;

			m_CurrentFacilityRenderer.SetBackgroundTexture(bgTexture);
		}

		void SaveBackground()
		{
			var canvasGroup = GetComponentInParent<CanvasGroup>();
			// Input stays locked until the response coroutine re-enables it.
			canvasGroup.interactable = false;

			TeldelixWebRequest<JsonResponse> request;
			var jsonRequest = new ModifyUserFacilityBackgroundRequest(
				m_CurrentUserFacility.id,
				m_EditBackgroundMeta.position,
				m_EditBackgroundMeta.rotation,
				m_EditBackgroundMeta.scale,
				m_EditBackgroundMeta.metaFlags
			);
			// The image file is attached only when a new image was picked; otherwise only the
			// settings are sent.
			if (m_BackgroundTexture != null)
			{
				byte[] imageData = m_OriginalBackgroundBytes;
				var reEncodedJpg = m_BackgroundTexture.EncodeToJPG();
				// The smaller encoding is uploaded: an 800 KB original with a 500 KB re-encode
				// sends the re-encode, and without original bytes the re-encode is always used.
				if (imageData == null || reEncodedJpg.Length < m_OriginalBackgroundBytes.Length)
					imageData = reEncodedJpg;

				var formSection = new MultipartFormFileSection("BGFile", imageData, "Background.jpg", "application/octet-stream");
				request = new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "setFacilityBackground.php", jsonRequest, formSection);
			}
			else
				request = new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "setFacilityBackground.php", jsonRequest);

			StartCoroutine(OnSaveBackgroundResponse(request));
		}

		IEnumerator OnSaveBackgroundResponse(TeldelixWebRequest<JsonResponse> request)
		{
			// Pending queued requests are flushed and awaited first, so this request is sent after
			// them.
			RequestQueue.Flush();
			yield return new WaitUntil(() => { return RequestQueue.IsEmpty(); });

			yield return request.SendWebRequest();

			// The UI is unlocked before any result is checked, so it is re-enabled on every path.
			var canvasGroup = GetComponentInParent<CanvasGroup>();
			canvasGroup.interactable = true;

			// On a transport error edit mode stays on, so the user can save again.
			if (request.isError)
			{
				request.LogOut();
				yield break;
			}

			var jsonResponse = request.response;

			switch (jsonResponse.error.err_numb)
			{
				case (int)ErrorCode.OK: // Success
					{
						// A facility with no entry gets one at version 0, so its first save leaves
						// version 1.
						if (!UserProfile.currentUser.facilityBackgrounds.TryGetValue(m_CurrentUserFacility.id, out var userBackground))
						{
							userBackground = new UserFacilityBackground();
							userBackground.facilityID = m_CurrentUserFacility.id;
							userBackground.version = 0;

							UserProfile.currentUser.facilityBackgrounds[m_CurrentUserFacility.id] = userBackground;
						}

						userBackground.position = m_EditBackgroundMeta.position;
						userBackground.rotation = m_EditBackgroundMeta.rotation;
						userBackground.scale = m_EditBackgroundMeta.scale;
						userBackground.metaFlags = m_EditBackgroundMeta.metaFlags;
						// The version goes up by one on each successful save.
						userBackground.version++;

						// A new texture reaches the renderer's stored background only after the
						// server accepts it.
						if (m_BackgroundTexture != null)
						{
							m_CurrentFacilityRenderer.SetBackgroundTexture(m_BackgroundTexture);
						}

						m_CurrentFacilityRenderer.SetBackgroundMetaOnly(userBackground);
						SetEditMode(false);
						m_BackgroundTexture = null;
						m_OriginalBackgroundBytes = null;
						yield break;
					}
				// On a save error edit mode stays on, so the user can retry.
				case (int)ErrorCode.SaveFacilityBackgroundErr: // Save error
					{
						InfoDialog.Create(
							AppConstants.errorPrefix + "There was an error uploading the background. Please try again.",
							"OK",
							null
						);
						yield break;
					}
				case (int)ErrorCode.TruViewNotEnabled: // Insufficient TruView
					{
						// The server's own description is shown for this code.
						InfoDialog.Create(
							AppConstants.errorPrefix + jsonResponse.error.err_desc,
							"OK",
							null
						);
						yield break;
					}
			}
			// Any result code not handled above ends here.
			request.ShowError();
		}

		public void OnClick_Delete()
		{
			// With nothing stored there is nothing to delete on the server, so the preview is
			// cleared without confirmation or request.
			if (!m_CurrentUserFacility.hasBackground)
			{ 
				m_CurrentFacilityRenderer.SetBackground(null);
				SetEditMode(false);
				return;
			}
			ConfirmDialog.Create(
				"Are you sure you want to delete this facility's background?",
				"OK",
				(didConfirm) => { if (didConfirm) DeleteBackground(); }
			);
		}

		void DeleteBackground()
		{
			var canvasGroup = GetComponentInParent<CanvasGroup>();
			canvasGroup.interactable = false;

			// The delete request carries only the facility id and a flag, with no settings or
			// file.
			var jsonRequest = new ModifyUserFacilityBackgroundRequest(m_CurrentUserFacility.id, true);
			var request = new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "setFacilityBackground.php", jsonRequest);

			StartCoroutine(OnDeleteBackgroundResponse(request));
		}

		IEnumerator OnDeleteBackgroundResponse(TeldelixWebRequest<JsonResponse> request)
		{
			RequestQueue.Flush();
			yield return new WaitUntil(() => { return RequestQueue.IsEmpty(); });

			yield return request.SendWebRequest();

			var canvasGroup = GetComponentInParent<CanvasGroup>();
			canvasGroup.interactable = true;

			if (request.isError)
			{
				request.LogOut();
				yield break;
			}

			var jsonResponse = request.response;

			switch (jsonResponse.error.err_numb)
			{
				case (int)ErrorCode.OK: // Success
					{
						// On success the entry leaves the user's background dictionary and the
						// renderer shows no background.
						UserProfile.currentUser.facilityBackgrounds.Remove(m_CurrentUserFacility.id);
						m_CurrentFacilityRenderer.SetBackground(null);
						SetEditMode(false);
						yield break;
					}
			}
			// Any other code shows the error and leaves edit mode on.
			request.ShowError();
		}

		/// <summary>
		/// Scale added per Alt+arrow press and per scroll-wheel unit.
		/// </summary>
		[SerializeField]
		float m_PrecisionScaleRate = 0.001f;
		[SerializeField]
		float m_ScrollScaleRate = 0.01f;

		/// <summary>
		/// Scale limits are multiplied by m_StartZoom; at 1.0, scale stays between 0.1 and 50.
		/// </summary>
		const float m_MinZoom = 0.1f;
		const float m_MaxZoom = 50.0f;
		private float m_StartZoom = 1.0f;

		/// <summary>
		/// Input acts only while editing and while the pointer is over the view. On desktop, Alt or
		/// the middle button pans unless the left button is held; on mobile, a held left button or
		/// a single touch pans.
		/// </summary>
		void Update()
		{
			if (m_EditModeEnabled && m_CurrentFacilityRenderer.IsMouseOverView)
			{
				if (!AppConstants.useMobileControls)
				{
					if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetMouseButton(2)) && !Input.GetMouseButton(0))
						UpdatePanning();
					else
						StopPanning();

					if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.UpArrow))
						Zoom(Input.mousePosition, m_PrecisionScaleRate);

					if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.DownArrow))
						Zoom(Input.mousePosition, -m_PrecisionScaleRate);

					if (Input.mouseScrollDelta.y != 0)
						Zoom(Input.mousePosition, Input.mouseScrollDelta.y * m_ScrollScaleRate);
				}
				else
				{
					if (Input.GetMouseButton(0) || Input.touchCount == 1)
						UpdatePanning();
					else
						StopPanning();

					if (Input.touchCount == 2)
					{
						Touch touchZero = Input.GetTouch(0);
						Touch touchOne = Input.GetTouch(1);

						Vector2 touchZeroPrevPos = touchZero.position - touchZero.deltaPosition;
						Vector2 touchOnePrevPos = touchOne.position - touchOne.deltaPosition;

						float prevMagnitude = (touchZeroPrevPos - touchOnePrevPos).magnitude;
						float currentMagnitude = (touchZero.position - touchOne.position).magnitude;

						float difference = currentMagnitude - prevMagnitude;

						// Dividing the pinch change by 375 turns pixels into scale: fingers
						// spreading 75 px further apart add 0.2.
						Zoom(Input.mousePosition, difference / 375.0f);
					}
				}

				// UpdateRotation runs every frame and stops itself unless Shift is held or two
				// touches are down.
				UpdateRotation();
			}
			else
			{
				// Leaving the view (or edit mode) ends the drag, so returning starts from a new anchor instead of
				// jumping.
				StopPanning();
				StopRotation();
			}
		}

		bool m_IsPanning = false;
		Vector2 m_PanningStartPosition = Vector2.zero;

		/// <summary>
		/// Pointer positions are taken in the renderer's local space. The first frame of a drag
		/// only sets the anchor, so it moves nothing; after that each frame adds the movement since
		/// the previous frame, so a pointer going from (5,5) to (15,1) adds (10,-4) to the
		/// position.
		/// </summary>
		void UpdatePanning()
		{
			Vector2 mousePosition = Input.mousePosition;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(m_CurrentFacilityRenderer.GetComponent<RectTransform>(), mousePosition, null, out mousePosition);

			if (!m_IsPanning)
			{
				m_IsPanning = true;
				m_PanningStartPosition = mousePosition;
			}

			Vector2 mouseDiff = mousePosition - m_PanningStartPosition;
			m_PanningStartPosition = mousePosition;

			m_EditBackgroundMeta.position += (Vector3)mouseDiff;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		void StopPanning()
		{
			m_IsPanning = false;
		}

		void Zoom(Vector2 zoomToPosition, float amount)
		{
			float oldScale = m_EditBackgroundMeta.scale;

			// Input that pushes further past a limit already reached is ignored.
			if ((oldScale <= m_StartZoom * m_MinZoom && amount < 0) || (oldScale >= m_StartZoom * m_MaxZoom && amount > 0))
				return;

			// Scale changes by addition and is then clamped: 0.12 with an amount of -0.05 gives
			// 0.07, which is raised to the 0.1 minimum.
			float newScale = oldScale + amount;
			if (newScale <= m_StartZoom*m_MinZoom)
				newScale = m_StartZoom*m_MinZoom;
			else if (newScale >= m_StartZoom*m_MaxZoom)
				newScale = m_StartZoom*m_MaxZoom;

			m_EditBackgroundMeta.scale = newScale;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		bool m_IsUserRotating = false;
		float m_DragStartRotation = 0.0f;

		/// <summary>
		/// Rotation follows the angle from up of the pointer around the background centre, or of
		/// the line between two touches. The angle is captured when rotation starts, and each frame
		/// adds the change since the last frame. The arrow keys shift that reference angle, so with
		/// the pointer still at 30 degrees, Left moves the reference to 29.5 and rotation grows by
		/// 0.5. Crossing the ±180 boundary gives a change near ±360, which leaves the image facing
		/// the same way.
		/// </summary>
		void UpdateRotation()
		{
			// Verify that an input field or button wasn't clicked
			if (EventSystem.current.currentSelectedGameObject != null)
			{
				StopRotation();
				return;
			}

			// If shift isn't held or there aren't two touches on the view, stop rotating.
			if (!Input.GetKey(KeyCode.LeftShift) && Input.touchCount != 2)
			{
				StopRotation();
				return;
			}

			Vector3 centerPos = m_CurrentFacilityRenderer.backgroundWorldPosition;

			if (!m_IsUserRotating)
			{
				m_IsUserRotating = true;
				if (AppConstants.useMobileControls && Input.touchCount == 2)
				{
					// With two touches on mobile, the reference is the finger line, not the
					// pointer.
					m_DragStartRotation = Vector2.SignedAngle(Vector2.up, (Input.touches[1].position - Input.touches[0].position).normalized);
				}
				else
				{
					m_DragStartRotation = Vector2.SignedAngle(Vector2.up, ((Vector2)Input.mousePosition - (Vector2)centerPos).normalized);
				}
			}

			// Rotate by half a degree with the arrows
			if (Input.GetKeyDown(KeyCode.LeftArrow))
				m_DragStartRotation -= 0.5f;
			if (Input.GetKeyDown(KeyCode.RightArrow))
				m_DragStartRotation += 0.5f;

			// Rotate by a whole degree
			if (Input.GetKeyDown(KeyCode.UpArrow))
				m_DragStartRotation--;
			if (Input.GetKeyDown(KeyCode.DownArrow))
				m_DragStartRotation++;

			float currentAngle = Vector2.SignedAngle(Vector2.up, ((Vector2)Input.mousePosition - (Vector2)centerPos).normalized);
			if (AppConstants.useMobileControls && Input.touchCount == 2)
				currentAngle = Vector2.SignedAngle(Vector2.up, (Input.touches[1].position - Input.touches[0].position).normalized);

			float angleChange = currentAngle - m_DragStartRotation;
			m_DragStartRotation = currentAngle;

			m_EditBackgroundMeta.rotation += angleChange;
			m_CurrentFacilityRenderer.SetBackgroundMetaOnly(m_EditBackgroundMeta, true);
		}

		/// <summary>
		/// Clearing the flag makes the next rotation capture a new reference angle.
		/// </summary>
		void StopRotation()
		{
			if (!m_IsUserRotating)
				return;

			m_IsUserRotating = false;
		}
	}
}
