/*
 * Runs the facilities tab: it lists the user's facilities, loads the chosen one together with its
 * plane and background images, and hands it to the facility renderer and the timeline, which show
 * it at the timeline's selected date. Actions on the canvas or in the pop-up list boxes (move, add
 * a fleet aircraft, set a status, remove, reset, reorder) change the date-keyed snapshots on user
 * entities and then queue update requests to the web API, each gated by a write permission. When a
 * permission is missing, the aircraft and obstacle update paths set discard flags instead of
 * sending, and switching facility or closing the tab then asks for confirmation. The current
 * facility and the selected entity view are shared state that RefreshUI reads to decide which
 * buttons are interactable. Opening the tab fetches the profile, then downloads plane images, and
 * only then fills the lists, with the parent canvas group blocked in between.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Data;
using Data.Config;
using Data.Json;
using Data.User;
using Systems;
using Systems.Analytics;
using Systems.Networking;
using UserInterface.Dialogs;
using UserInterface.Facility;
using UserInterface.Facility.Timeline;
using UserInterface.Generic;
using UserInterface.Help;
using Scenes;
using Utility;
using Crosstales.FB;

namespace UserInterface.Tab
{
	/// <summary>
	/// Tab controller whose Awake wires the list box, renderer and timeline callbacks once, and
	/// whose OnOpen and OnClose reset the lists, menus and toggles each time the tab is shown or
	/// hidden.
	/// </summary>
	public class FacilitiesTabController : TabController
	{		
		/// <summary>
		/// Prefab passed to ListBoxItem.Create for every facility, ramp, fleet and status item
		/// built here.
		/// </summary>
		[SerializeField] private GameObject	m_PrefabListBoxTextItem;
		[SerializeField] private ListBox 	m_ListBoxFacilities;
		/// <summary>
		/// Destinations offered when the thing being moved is not a facility; it holds the same
		/// facilities, in the same order, as m_ListBoxFacilities.
		/// </summary>
		[SerializeField] private ListBox	m_ListBoxFacilitiesMove;
		/// <summary>
		/// Ramp destinations offered when the thing being moved is a facility; PopulateRampsList
		/// rebuilds it each time it is opened.
		/// </summary>
		[SerializeField] private ListBox	m_ListBoxRampsMove;
		[SerializeField] private ListBox 	m_ListBoxFleetAircraft;
		[SerializeField] private ListBox	m_ListBoxStatuses;
		/// <summary>
		/// Remove menu panel; OnClick_ShowRemoveMenu toggles it, and CloseMenus and the remove
		/// paths hide it.
		/// </summary>
		[SerializeField] private GameObject m_RemoveListContainer;

		[SerializeField] private Button		m_btnTruTow;
		[SerializeField] private Toggle		m_ToggleCAD;
		[SerializeField] private Toggle		m_ToggleCalendar;
		[SerializeField] private Button		m_btnDisplayLabels;

		[SerializeField] private Button		m_btnMoveMenu;
		[SerializeField] private Button		m_btnFleetMenu;
		[SerializeField] private Button		m_btnStatusMenu;
		[SerializeField] private Button		m_btnRemoveMenu;
		[SerializeField] private Button 	m_btnRemoveEntity;

		[SerializeField] private GameObject	m_StatusLegendContainer;
		/// <summary>
		/// Indexed by status category index in PopulateStatusList, so it needs at least one entry
		/// per status category in the user's preferences.
		/// </summary>
		[SerializeField] private Image[]	m_StatusLegendBackgrounds;
		/// <summary>
		/// Filled in step with m_StatusLegendBackgrounds, using the same category index.
		/// </summary>
		[SerializeField] private Text[]		m_StatusLegendTexts;

		[SerializeField] private Text		m_txtSelectedEntityLabel;
		[SerializeField] private Image		m_FloorPlanBackground;

		[SerializeField] private Transform 			m_FacilityViewContainer;
		[SerializeField] private FacilityRenderer	m_FacilityRenderer;
		[SerializeField] private TimelineController	m_TimelineController;

		[SerializeField] private Image			m_TabBackground;
		/// <summary>
		/// Objects hidden while a screenshot is captured and shown again afterwards.
		/// </summary>
		[SerializeField] private GameObject[] 	m_DisableForScreenshot;
		[SerializeField] private Image			m_ScreenshotWatermark;
		[SerializeField] private Text			m_txtScreenshotSubText;

		[SerializeField] private HelpButton			m_btnHelp;
		[SerializeField] private BackgroundEditMode	m_BackgroundEditMode;

		/// <summary>
		/// Background of even-indexed list items; odd-indexed items get plain white, which produces
		/// the striping.
		/// </summary>
		[SerializeField] private Color m_ListBoxItemBackgroundColor	= new Color(0.9411765f, 0.9411765f, 0.9882353f, 1f);
		/// <summary>
		/// Text color for hangar entries; every other facility type uses m_ListBoxRampTextColor.
		/// </summary>
		[SerializeField] private Color m_ListBoxHangarTextColor		= new Color(0f, 0f, 0.5f, 1f);
		[SerializeField] private Color m_ListBoxRampTextColor		= new Color(0.627451f, 0f, 0f, 1f);
		[SerializeField] private Color m_ListBoxFleetTextColor		= new Color(0f, 0f, 0.5f, 1f);
		
		/// <summary>
		/// Progress dialog shared by both download stages; each stage creates a new one and its
		/// completion handler closes it.
		/// </summary>
		private ProgressDialog 			m_ProgressDialog;
		/// <summary>
		/// Non-null only while the efficiency dialog is open; OnClick_ShowFacilityEfficiency
		/// toggles it and ClearSelectedFacility closes it.
		/// </summary>
		private FacilityEfficiencyDialog m_EfficiencyDialog;

		/// <summary>
		/// Facility being viewed, or null when none is chosen; many handlers return early or
		/// disable their buttons while it is null.
		/// </summary>
		private UserFacility	m_CurrentUserFacility;
		/// <summary>
		/// Entity view picked on the renderer; when it is null, move and reset actions apply to the
		/// current facility or to all entities in it.
		/// </summary>
		private EntityView		m_SelectedEntityView;

		/// <summary>
		/// Set when an aircraft update is skipped for lack of write access; read by
		/// TryAlertChangesWillNotBeSaved and cleared by ClearSelectedFacility.
		/// </summary>
		private bool			m_WillDiscardChanges_Aircraft;
		/// <summary>
		/// Obstacle counterpart of m_WillDiscardChanges_Aircraft, set by UpdateObstacle and
		/// UpdateObstacles.
		/// </summary>
		private bool			m_WillDiscardChanges_Obstacles;

		/// <summary>
		/// Whether the renderer currently shows entity name labels; it is only changed through
		/// SetEntityLabelVisibility.
		/// </summary>
		private bool			m_ShowNameLabels;

		/// <summary>
		/// Every snapshot read and write in this class is keyed on this timeline date.
		/// </summary>
		System.DateTime selectedDate
		{
			get { return m_TimelineController.selectedDate; }
		}
		
		protected override void Awake()
		{
			base.Awake();

			// Deactivating here hides the tab, but the subscriptions below still run because Awake
			// continues.
			if (!UserProfile.currentUser.HasTabAccess(TabPermission.Facilities))
			{
				gameObject.SetActive(false);
			}

			m_ListBoxFacilities.onSelectedItemCB			+= OnSelect_Facility;
			m_ListBoxFacilitiesMove.onSelectedItemCB		+= OnSelect_MoveToFacility;
			m_ListBoxRampsMove.onSelectedItemCB				+= OnSelect_MoveToFacility;
			m_ListBoxFleetAircraft.onSelectedItemCB			+= OnSelect_AddFleetAircraft;
			m_ListBoxStatuses.onSelectedItemCB				+= OnSelect_Status;

			// The renderer reports selection, edits and "open this facility" requests back through
			// these three callbacks.
			m_FacilityRenderer.onSelectedEntityCB			+= OnSelect_Entity;
			m_FacilityRenderer.onChangedEntityCB			+= OnChanged_Entity;
			m_FacilityRenderer.onOpenFacilityCB				+= SelectFacility;

			m_TimelineController.onDateChangedCB			+= OnChanged_Date;
			m_TimelineController.onResetClickedCB			+= OnClicked_ResetDate;
			
			// The watermark stays hidden until InitializeFacility or a screenshot decides to show
			// it.
			m_ScreenshotWatermark.gameObject.SetActive(false);
		}

		/// <summary>
		/// Starts the load chain: profile fetch, then OnFetchProfileComplete, then
		/// OnDownloadImagesComplete, which fills the lists.
		/// </summary>
		protected override void OnOpen()
		{
			base.OnOpen();
			
			m_StatusLegendContainer.SetActive(false);

			ClearSelectedFacility();
			
			m_ListBoxFacilities.Clear();
			m_ListBoxFacilitiesMove.Clear();
			m_ListBoxRampsMove.Clear();
			m_ListBoxFleetAircraft.Clear();

			m_ListBoxFacilitiesMove.gameObject.SetActive(false);
			m_ListBoxRampsMove.gameObject.SetActive(false);
			m_ListBoxFleetAircraft.gameObject.SetActive(false);
			m_ListBoxStatuses.gameObject.SetActive(false);
			m_RemoveListContainer.gameObject.SetActive(false);

			// Blocks input until the plane images have downloaded; OnDownloadImagesComplete turns
			// it back on.
			GetComponentInParent<CanvasGroup>().interactable = false;
			UserProfile.currentUser.GetProfile(this, OnFetchProfileComplete, UserProfile.DataType.Essential);
		}
		
		/// <summary>
		/// Called once the essential profile data has arrived, so the preferences and aircraft list
		/// below can be read.
		/// </summary>
		void OnFetchProfileComplete()
		{
			m_FloorPlanBackground.color = UserProfile.currentUser.userPrefs.useGrayBackground ? new Color(0.627451f, 0.627451f, 0.627451f, 1f) : Color.white;
		
			m_ProgressDialog = ProgressDialog.Create("Downloading Images...");
			// Starts downloading images for every user aircraft, and the progress dialog tracks
			// the value that DownloadPlaneImages returns.
			m_ProgressDialog.SetProgress(AppData.DownloadPlaneImages(UserProfile.currentUser.userAircraft.ToArray(), OnDownloadImagesComplete));
		}

		/// <summary>
		/// Final step of the open chain; the lists are built only now, after the profile and images
		/// are available.
		/// </summary>
		void OnDownloadImagesComplete()
		{
			GetComponentInParent<CanvasGroup>().interactable = true;
		
			m_ProgressDialog.Close();
			
			PopulateFacilitiesList();
			PopulateStatusList();
		}

		/// <summary>
		/// Closing through the main menu goes through the unsaved-changes prompt, so a cancelled
		/// prompt leaves the tab open.
		/// </summary>
		public void OnClick_Close(MainMenuController mmc)
		{
			TryAlertChangesWillNotBeSaved(() =>
			{
				mmc.OnClick_Tab(this);
			});
		}

		/// <summary>
		/// Resets the toggles and hides the timeline so the next OnOpen starts without a facility,
		/// calendar or collision mode.
		/// </summary>
		protected override void OnClose()
		{
			base.OnClose();

			m_StatusLegendContainer.SetActive(false);

			ClearSelectedFacility();

			m_ListBoxFacilitiesMove.gameObject.SetActive(false);
			m_ListBoxRampsMove.gameObject.SetActive(false);
			m_ListBoxFleetAircraft.gameObject.SetActive(false);
			m_ListBoxStatuses.gameObject.SetActive(false);
			m_RemoveListContainer.gameObject.SetActive(false);

			m_TimelineController.gameObject.SetActive(false);
			m_ToggleCalendar.isOn = false;
			m_ToggleCAD.isOn = false;

			m_btnHelp.CloseHelp();

			m_ScreenshotWatermark.gameObject.SetActive(false);
		}

		/// <summary>
		/// Builds the selection list and the move list from the same facility order; each list gets
		/// its own item instance, because an item object belongs to one list box.
		/// </summary>
		void PopulateFacilitiesList()
		{
			m_ListBoxFacilities.Clear();
			m_ListBoxFacilitiesMove.Clear();

			for ( int index = 0; index < UserProfile.currentUser.userFacilities.Count; index++ )
			{
				UserFacility userFacility = UserProfile.currentUser.userFacilities[ index ];
			
				// The loop index drives the striping, so row 0 gets the tinted background, row 1
				// white, and so on.
				m_ListBoxFacilities.AddItem(CreateFacilityItem(userFacility, index));
				m_ListBoxFacilitiesMove.AddItem(CreateFacilityItem(userFacility, index));
			}
		}

		/// <summary>
		/// Rebuilds the ramp destinations for moving selectedFacility, with a "None" entry first.
		/// </summary>
		void PopulateRampsList(UserFacility selectedFacility)
		{
			m_ListBoxRampsMove.Clear();
			
			// Placeholder "None" facility built locally; its id is whatever a new UserFacility
			// holds, and OnSelect_MoveToFacility uses it as the destination like any other.
			UserFacility none = new UserFacility();
			none.nameA = "None";
			// The placeholder gets a full array of non-null segments, since
			// OnSelect_MoveToFacility calls GetBounds on whatever destination is picked.
			none.segments = new UserFacility.Segment[12];
			for (int i = 0; i < none.segments.Length; ++i)
			{
				none.segments[i] = new UserFacility.Segment();
			}
			m_ListBoxRampsMove.AddItem(CreateFacilityItem(none, 0));

			for ( int index = 0; index < UserProfile.currentUser.userFacilities.Count; index++ )
			{
				UserFacility userFacility = UserProfile.currentUser.userFacilities[ index ];
				
				// Skips the facility itself and anything beneath it on the selected date, so a
				// facility can't be placed inside itself or one of its children, and only offers
				// ramps.
				if (userFacility.id != selectedFacility.id &&
					!userFacility.IsDescendentOf(selectedFacility, selectedDate) &&
					userFacility.type == UserFacility.FacilityType.Ramp)
				{
					// Index + 1 continues the striping after "None", which took index 0.
					m_ListBoxRampsMove.AddItem(CreateFacilityItem(userFacility, index + 1));
				}
			}
		}

		/// <summary>
		/// Makes a two-text list item whose userData is the facility itself, so the selection
		/// handlers read it back with a cast.
		/// </summary>
		ListBoxItem CreateFacilityItem(UserFacility userFacility, int itemIndex)
		{
			ListBoxItem item = ListBoxItem.Create(m_PrefabListBoxTextItem, userFacility.nameA, userFacility.nameB);

			Color itemTextColor = (userFacility.type == UserFacility.FacilityType.Hangar) ? m_ListBoxHangarTextColor : m_ListBoxRampTextColor;
			// Example: itemIndex 0 or 2 gets m_ListBoxItemBackgroundColor and itemIndex 1 gets
			// white.
			item.SetColor(itemTextColor, ((itemIndex % 2) == 0) ? m_ListBoxItemBackgroundColor : Color.white);
			item.userData = userFacility;

			return item;
		}

		/// <summary>
		/// Builds the status menu and the legend together, one entry per status category.
		/// </summary>
		void PopulateStatusList()
		{
			m_ListBoxStatuses.Clear();
			
			for ( int index = 0; index < UserProfile.currentUser.userPrefs.statusCategories.Count; index++ )
			{
				StatusCategory status = UserProfile.currentUser.userPrefs.statusCategories[ index ];
				
				ListBoxItem item = ListBoxItem.Create( m_PrefabListBoxTextItem, status.statusName );
				item.SetColor( status.textColor, status.backgroundColor);
				// The item stores the category index, and OnSelect_Status writes that index
				// straight into the entity's status.
				item.userData = index;

				m_ListBoxStatuses.AddItem(item);
				
				m_StatusLegendBackgrounds[ index ].color = status.backgroundColor;
				m_StatusLegendTexts[ index ].color = status.textColor;
				m_StatusLegendTexts[ index ].text = status.statusName;
			}
		}

		/// <summary>
		/// Resets everything tied to the current facility: dialog, labels, renderer, background
		/// edit mode, discard flags and selection. It drops the discard flags without asking, so
		/// callers must prompt first, as OnSelect_Facility does.
		/// </summary>
		void ClearSelectedFacility()
		{
			if (m_EfficiencyDialog != null)
			{
				m_EfficiencyDialog.Close();
			}
			m_EfficiencyDialog = null;

			SetEntityLabelVisibility(false);
			m_FacilityRenderer.Clear();
			m_CurrentUserFacility = null;
			// Passing the now-null facility detaches background edit mode from the old one.
			m_BackgroundEditMode.SetFacility(m_CurrentUserFacility, m_FacilityRenderer);
			
			m_WillDiscardChanges_Aircraft										= false;
			m_WillDiscardChanges_Obstacles										= false;
			
			// Clears the selection through the normal handler, so TruTow is switched off, menus
			// close and RefreshUI runs.
			OnSelect_Entity(null);
		}

		/// <summary>
		/// Selects, in the facility list box, the item whose userData is this facility object,
		/// using ==; it is used for open requests from the renderer and the efficiency dialog.
		/// </summary>
		void SelectFacility(UserFacility facility)
		{
			ListBoxItem[] facilityListBoxItems = m_ListBoxFacilities.GetItems();
			for (int i = 0, count = facilityListBoxItems.Length; i < count; ++i)
			{
				if (facilityListBoxItems[i].userData == facility)
				{
					m_ListBoxFacilities.selectedIndex = i;
				}
			}
		}
		
		/// <summary>
		/// Runs onContinueCB at once when nothing was skipped. Otherwise it asks first, and the
		/// message depends on the flags: both set gives the general text, one set names aircraft or
		/// obstacles.
		/// </summary>
		void TryAlertChangesWillNotBeSaved(System.Action onContinueCB)
		{
			string addendum;
			if(m_WillDiscardChanges_Aircraft && m_WillDiscardChanges_Obstacles)
			{
				addendum = "Your changes will be discarded.";
			}
			else if(m_WillDiscardChanges_Aircraft)
			{
				addendum = "Your changes to aircraft will be discarded.";
			}
			else if(m_WillDiscardChanges_Obstacles)
			{
				addendum = "Your changes to obstacles will be discarded.";
			}
			else
			{
				onContinueCB.Invoke();
				return;
			}
			
			// A declined dialog does nothing, so the caller's action never runs and the flags stay
			// set.
			ConfirmDialog.Create(AppConstants.infoPrefix + addendum, "OK", (didConfirm) =>
			{
				if(didConfirm)
				{
					onContinueCB.Invoke();
				}
			});
		}

		/// <summary>
		/// Goes through the unsaved-changes prompt, then clears the old facility, takes the new one
		/// from the item and fetches its full data.
		/// </summary>
		void OnSelect_Facility(ListBoxItem item)
		{
			TryAlertChangesWillNotBeSaved(() =>
			{
				ClearSelectedFacility();

				m_CurrentUserFacility = (UserFacility) item.userData;
				m_BackgroundEditMode.SetFacility(m_CurrentUserFacility, m_FacilityRenderer);

				GetComponentInParent<CanvasGroup>().interactable = false;
				// The same handler is passed for both the success and the failure callback, so
				// loading continues either way.
				UserProfile.currentUser.GetUserFacility(m_CurrentUserFacility.id, this, OnGetFacilityComplete, OnGetFacilityComplete);
			});
		}
		
		/// <summary>
		/// Second stage of facility loading: it gathers plane images plus any background image into
		/// one download.
		/// </summary>
		void OnGetFacilityComplete()
		{
			// When the user is no longer logged in it returns without re-enabling the canvas group
			// or initializing the facility.
			if(!UserProfile.currentUser.isLoggedIn)
			{
				return;
			}

			// Hands the facility to background edit mode again now that the fetch has finished.
			m_BackgroundEditMode.SetFacility(m_CurrentUserFacility, m_FacilityRenderer);
			
			m_ProgressDialog = ProgressDialog.Create("Downloading Images...");
			
			List<ImageDownloader.Request> downloadRequests = AppData.GetPlaneImageRequests(UserProfile.currentUser.userAircraft.ToArray());
			if (m_CurrentUserFacility.hasBackground)
			{
				// The facility's background image rides along in the same download batch as the
				// plane images.
				downloadRequests.Add(m_CurrentUserFacility.backgroundMeta.GetDownloadRequestData());
			}

			// The downloader runs on the shared coroutine host and calls
			// OnGetFacilityImagesComplete when the batch finishes.
			ImageDownloader imageDownloader = new ImageDownloader(
				downloadRequests.ToArray(), 
				CoroutineBehaviour.instance, 
				(downloader) =>
				{
					OnGetFacilityImagesComplete();
				});
			imageDownloader.DownloadImages();
			m_ProgressDialog.SetProgress(imageDownloader);
		}

		/// <summary>
		/// Final loading stage: it unblocks input, then renders the facility and updates the
		/// buttons.
		/// </summary>
		void OnGetFacilityImagesComplete()
		{
			GetComponentInParent<CanvasGroup>().interactable = true;
		
			m_ProgressDialog.Close();

			InitializeFacility();
			RefreshUI();
		}
		
		/// <summary>
		/// Renders the facility at the selected date, resets the timeline to it, and fills the
		/// watermark text by replacing placeholders in the configured template.
		/// </summary>
		void InitializeFacility()
		{
			// A false result means the facility hierarchy is invalid; the error dialog is shown,
			// but the timeline and watermark are still set up.
			if (!m_FacilityRenderer.Initialize(m_CurrentUserFacility, selectedDate))
			{
				ShowError_InvalidHierarchy();
			}
			
			m_TimelineController.ResetTimeline();
			m_TimelineController.SetFacility(m_CurrentUserFacility.id);
			
			string watermarkSubText = BuildConfig.current.watermarkSubText;
			// Sizes are converted from feet to the user's unit and formatted with "0.##", so a
			// converted 36.576 becomes "36.58" and 40.0 becomes "40".
			watermarkSubText = watermarkSubText.Replace("{width}", (UserProfile.currentUser.userPrefs.ConvertFeetToPreferredUnit(m_CurrentUserFacility.GetWidth()).ToString("0.##")));
			watermarkSubText = watermarkSubText.Replace("{depth}", (UserProfile.currentUser.userPrefs.ConvertFeetToPreferredUnit(m_CurrentUserFacility.GetHeight()).ToString("0.##")));

			UserFacility.Segment.Door[] doors = m_CurrentUserFacility.GetDoors();
			if(doors.Length != 0)
			{
				// Uses the door flagged as main, or the first door when none is flagged.
				int mainDoorIndex = System.Array.FindIndex(doors, (UserFacility.Segment.Door d) =>
				{
					return d.isMainDoor;
				});
				
				if (mainDoorIndex < 0)
				{
					mainDoorIndex = 0;
				}
				
				UserFacility.Segment.Door mainDoor = doors[mainDoorIndex];
				
				// door-width and door-height placeholders explicitly specified and filled in. These are so not every bit of copy that mentions these specs will have them
				watermarkSubText = watermarkSubText.Replace("{door-width}", (UserProfile.currentUser.userPrefs.ConvertFeetToPreferredUnit(mainDoor.dimension).ToString("0.##")));
				watermarkSubText = watermarkSubText.Replace("{door-height}", (UserProfile.currentUser.userPrefs.ConvertFeetToPreferredUnit(mainDoor.height).ToString("0.##")));
			}
			else
			{
				// Without doors the door placeholders become empty text rather than staying as
				// literal braces.
				watermarkSubText = watermarkSubText.Replace("{door-width}", "");
				watermarkSubText = watermarkSubText.Replace("{door-height}", "");
			}

			// replace hard coded \n (string) with actual enter (char)
			watermarkSubText			= watermarkSubText.Replace("\\n", "\n");
			
			m_txtScreenshotSubText.text = watermarkSubText;
			m_txtScreenshotSubText.color = BuildConfig.current.watermarkSubTextColor;
			m_ScreenshotWatermark.sprite = BuildConfig.current.watermarkLogo;
			m_ScreenshotWatermark.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BuildConfig.current.watermarkLogoSize.x);
			m_ScreenshotWatermark.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, BuildConfig.current.watermarkLogoSize.y);

			// With no logo sprite configured the watermark object is left as it is; otherwise it
			// shows only when both the build config and the user's preference allow it.
			if (m_ScreenshotWatermark.sprite != null)
			{
				m_ScreenshotWatermark.gameObject.SetActive(BuildConfig.current.watermarkAlwaysVisible && UserProfile.currentUser.userPrefs.displayFacilityWatermark);
				// Moving it to the last sibling draws it above the facility view.
				m_ScreenshotWatermark.transform.SetAsLastSibling();
			}
		}

		void ShowError_InvalidHierarchy()
		{
			InfoDialog.Create(AppConstants.errorPrefix + "Cannot view facility.\nA child facility contains this facility. Change this facility's parent to continue.", "OK");
		}

		/// <summary>
		/// Builds the default name as nameA, then "_nameB" when nameB is not empty, then "_" and a
		/// timestamp in yyyy-MM-dd_HH-mm form, and asks the user where to save the PNG.
		/// </summary>
		public void OnClick_TakeScreenshot()
		{
			if (m_CurrentUserFacility == null)
			{
				return;
			}

			string fileName = m_CurrentUserFacility.nameA;
			if(m_CurrentUserFacility.nameB.Length > 0)
			{
				fileName += "_" + m_CurrentUserFacility.nameB;
			}
			fileName += "_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm");

			string filePath = Application.persistentDataPath + "/"+fileName+".png";
			filePath = FileBrowser.Instance.SaveFile("Save screenshot", "", fileName, "png");

			// A null or empty path means the save dialog was cancelled, and no capture happens.
			if(filePath != null && filePath != "")
			{
				StartCoroutine(OnCaptureScreenshotDelayed(filePath));
			}
		}

		/// <summary>
		/// Hides the UI, lets two frames render, captures the screen, crops it to the bounds of the
		/// non-transparent pixels, restores the UI, then writes the PNG to filePath.
		/// </summary>
		IEnumerator OnCaptureScreenshotDelayed(string filePath)
		{
			// HIDE ALL UI
			foreach (GameObject uiElement in m_DisableForScreenshot)
			{
				uiElement.SetActive(false);
			}
			m_TabBackground.enabled = false;
			// During capture the watermark is shown whenever a logo sprite exists, whatever the
			// user's display preference says.
			if (m_ScreenshotWatermark.sprite != null)
			{
				m_ScreenshotWatermark.gameObject.SetActive(true);
				m_ScreenshotWatermark.transform.SetAsLastSibling();
			}
			BackgroundController.visible = false;
			
			// HACK: set the camera to ScreenshotMode
			if(!UserProfile.currentUser.userPrefs.useGrayBackground)
			{
				m_FacilityRenderer.SetScreenshotMode(true);
			}
				
			// Waiting for the end of two frames makes sure the hidden UI and the screenshot mode
			// are already drawn before the capture.
			yield return new WaitForEndOfFrame();              
			yield return new WaitForEndOfFrame();

			Texture2D ss = ScreenCapture.CaptureScreenshotAsTexture();

			// CROP SCREENSHOT
			RectInt croppingArea = new RectInt();
			bool found = false;
			for (int i = 0; i < ss.height && !found; ++i)
			{
				for (int j = 0; j < ss.width; ++j)
				{
					if (ss.GetPixel(j, i).a != 0)
					{
						croppingArea.yMin = i;
						found = true;
						break;
					}
				}
			}

			found = false;
			for (int j = 0; j < ss.width && !found; ++j)
			{
				for (int i = 0; i < ss.height; ++i)
				{
					if (ss.GetPixel(j, i).a != 0)
					{
						croppingArea.xMin = j;
						found = true;
						break;
					}
				}
			}

			found = false;
			for (int i = ss.height - 1; i >= 0 && !found; --i)
			{
				for (int j = ss.width - 1; j >= 0; --j)
				{
					if (ss.GetPixel(j, i).a != 0)
					{
						// The max edges are exclusive, hence the + 1 past the last opaque row or
						// column.
						croppingArea.yMax = i + 1;
						found = true;
						break;
					}
				}
			}

			found = false;
			for (int j = ss.width - 1; j >= 0 && !found; --j)
			{
				for (int i = ss.height - 1; i >= 0; --i)
				{
					if (ss.GetPixel(j, i).a != 0)
					{
						croppingArea.xMax = j + 1;
						found = true;
						break;
					}
				}
			}

			// Copies the cropped block into a new texture of exactly that size, and the full
			// capture is destroyed to free its memory.
			Color[] pix = ss.GetPixels(croppingArea.x, croppingArea.y, croppingArea.width, croppingArea.height);
			Texture2D ssCropped = new Texture2D(croppingArea.width, croppingArea.height);
			ssCropped.SetPixels(pix);
			ssCropped.Apply();
			Destroy(ss);

			// SHOW ALL UI
			foreach (GameObject uiElement in m_DisableForScreenshot)
			{
				uiElement.SetActive(true);
			}
			m_TabBackground.enabled = true;
			// Restores the watermark as InitializeFacility shows it. Screenshot mode is turned off
			// even when it was never turned on.
			m_ScreenshotWatermark.gameObject.SetActive(m_ScreenshotWatermark.sprite != null && BuildConfig.current.watermarkAlwaysVisible && UserProfile.currentUser.userPrefs.displayFacilityWatermark);
			m_FacilityRenderer.SetScreenshotMode(false);
			BackgroundController.visible = true;

			// The file is written after the UI is restored, and the cropped texture is destroyed
			// once encoded.
			System.IO.File.WriteAllBytes(filePath, ssCropped.EncodeToPNG());
			Destroy(ssCropped);
		}

		/// <summary>
		/// Polls every 0.05 seconds until the file exists, then opens the native share sheet for it
		/// as a PNG.
		/// </summary>
		IEnumerator delayedShare(string filePath)
		{
			while(!System.IO.File.Exists(filePath))
			{
				yield return new WaitForSeconds(0.05f);
			}
			
			NativeShare.Share("share", filePath, "", "", "image/png", true, "");
		}

		/// <summary>
		/// Toggles TruTow on the selected aircraft after a permission check. An aircraft model
		/// without landing gear asks for confirmation before TruTow is turned on, but not before it
		/// is turned off.
		/// </summary>
		public void OnClick_TruTow()
		{
			if(!UserProfile.currentUser.HasPermission(UserPermission.TruTow))
			{
				InfoDialog.Create(AppConstants.infoPrefix + "Your access level does not include TruTow.", "OK");
				return;
			}
			
			AircraftView aircraftView = m_SelectedEntityView as AircraftView;
			if (!aircraftView.userAircraft.aircraftModel.hasLandingGear && !aircraftView.activeTruTow)
			{
				ConfirmDialog.Create("Accurate TruTow data not available for this aircraft.\nContinue with approximate values?", "OK", OnConfirmTruTow);
			}
			else
			{
				aircraftView.SetTruTow(!aircraftView.activeTruTow);
				if (aircraftView.activeTruTow)
				{
					// Usage is tracked only when TruTow ends up active.
					TeldelixAnalytics.TrackUsedFeature(TeldelixAnalytics.Feature.TruTow);
				}
			}
		}

		/// <summary>
		/// Confirmation path for aircraft without landing gear; declining leaves TruTow off.
		/// </summary>
		void OnConfirmTruTow(bool didConfirm)
		{
			if (!didConfirm)
			{
				return;
			}

			AircraftView aircraftView = m_SelectedEntityView as AircraftView;
			aircraftView.SetTruTow(!aircraftView.activeTruTow);
			TeldelixAnalytics.TrackUsedFeature(TeldelixAnalytics.Feature.TruTow);
		}

		/// <summary>
		/// Collision toggle handler: it forces the toggle back off when no facility is loaded or
		/// when turning on without CAD permission; otherwise it passes the state to the renderer.
		/// </summary>
		public void OnClick_Collision(bool isOn)
		{
			if (m_CurrentUserFacility == null)
			{
				m_ToggleCAD.isOn = false;
			}
			else
			{
				// Can't turn on collision detection, if there isn't sufficient permission
				if (isOn && !UserProfile.currentUser.HasPermission(UserPermission.CAD))
				{
					InfoDialog.Create(AppConstants.infoPrefix + "Your access level does not include CAD (Collision Avoidance and Detection).", "OK");
					m_ToggleCAD.isOn = false;
				}
				else
				{
					m_FacilityRenderer.detectCollisions = isOn;
					if (isOn)
					{
						TeldelixAnalytics.TrackUsedFeature(TeldelixAnalytics.Feature.CAD);
					}
				}
			}
		}

		/// <summary>
		/// Calendar toggle handler: showing it needs the scrub-hangars permission, and hiding it
		/// resets the timeline as well as hiding it.
		/// </summary>
		public void OnClick_Calendar(bool isOn)
		{
			if (m_CurrentUserFacility == null)
			{
				m_ToggleCalendar.isOn = false;
			}
			else
			{
				// Can't turn on calendar, if there isn't sufficient permission
				if (isOn && !UserProfile.currentUser.HasPermission(UserPermission.ScrubHangars))
				{
					InfoDialog.Create(AppConstants.infoPrefix + "Your access level does not include Scrubbable Hangars.", "OK");
					m_ToggleCalendar.isOn = false;
				}
				else
				{
					m_TimelineController.gameObject.SetActive(isOn);
					if(!isOn)
					{
						m_TimelineController.ResetTimeline();
					}
					if (isOn)
					{
						TeldelixAnalytics.TrackUsedFeature(TeldelixAnalytics.Feature.Timeline);
					}
				}
			}
		}

		/// <summary>
		/// Toggles the efficiency dialog. The write-access check comes before the null-facility
		/// check, so the message shows even with no facility loaded.
		/// </summary>
		public void OnClick_ShowFacilityEfficiency()
		{
			if(!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
			{
				InfoDialog.Create(AppConstants.infoPrefix + "You need write-access to open facility details.", "OK");
				return;
			}
			
			if (m_CurrentUserFacility == null)
			{
				return;
			}

			if (m_EfficiencyDialog == null)
			{
				m_EfficiencyDialog = FacilityEfficiencyDialog.Create(m_CurrentUserFacility, true, selectedDate, m_FacilityViewContainer);
				// Lets the dialog open another facility through the same path the renderer uses.
				m_EfficiencyDialog.onSelectFacilityCB += SelectFacility;
			}
			else
			{
				m_EfficiencyDialog.Close();
				m_EfficiencyDialog = null;
			}
		}

		public void OnClick_ShowStatusLegend()
		{
			m_StatusLegendContainer.SetActive(!m_StatusLegendContainer.activeSelf);
		}

		/// <summary>
		/// Applies a new selection; when it differs from the old one, TruTow on the previous
		/// aircraft is turned off and all menus close. RefreshUI runs every time, even when the
		/// view is unchanged.
		/// </summary>
		void OnSelect_Entity(EntityView view)
		{
			if (m_SelectedEntityView != view)
			{
				AircraftView selectedAircraftView = m_SelectedEntityView as AircraftView;
				if (selectedAircraftView != null)
				{
					selectedAircraftView.SetTruTow(false);
				}
				CloseMenus();
			}

			m_SelectedEntityView = view;
			RefreshUI();
		}

		/// <summary>
		/// The sort buttons change the view's sibling order, which sets its draw order, copy every
		/// view's sibling index into its sortLayer, then send every entity of the selected kind to
		/// the server.
		/// </summary>
		public void OnClick_SortTop()
		{
			if (m_SelectedEntityView == null)
				return;

			m_SelectedEntityView.transform.SetAsLastSibling();
			UpdateSortLayers();
				
			UpdateAllEntitiesOfType(m_SelectedEntityView.userEntity);
		}

		public void OnClick_SortUp()
		{
			if (m_SelectedEntityView == null)
				return;

			// Example: with 4 siblings, moving up from index 3 gives 4, which is clamped to the
			// last index, 3.
			int newIndex = m_SelectedEntityView.transform.GetSiblingIndex() + 1;
			if (newIndex >= m_SelectedEntityView.transform.parent.childCount)
				newIndex = m_SelectedEntityView.transform.parent.childCount - 1;

			m_SelectedEntityView.transform.SetSiblingIndex(newIndex);
			UpdateSortLayers();

			UpdateAllEntitiesOfType(m_SelectedEntityView.userEntity);
		}

		public void OnClick_SortDown()
		{
			if (m_SelectedEntityView == null)
				return;

			// Moving down from index 0 gives -1, which is clamped to 0.
			int newIndex = m_SelectedEntityView.transform.GetSiblingIndex() - 1;
			if (newIndex < 0)
				newIndex = 0;

			m_SelectedEntityView.transform.SetSiblingIndex(newIndex);
			UpdateSortLayers();

			UpdateAllEntitiesOfType(m_SelectedEntityView.userEntity);
		}

		public void OnClick_SortBottom()
		{
			if (m_SelectedEntityView == null)
				return;

			m_SelectedEntityView.transform.SetAsFirstSibling();
			UpdateSortLayers();
			
			UpdateAllEntitiesOfType(m_SelectedEntityView.userEntity);
		}
		
		/// <summary>
		/// Records the current draw order on the data: each facility, obstacle and aircraft view
		/// writes its sibling index into its entity's sortLayer.
		/// </summary>
		void UpdateSortLayers()
		{
			foreach ( FacilityView facilityView in m_FacilityRenderer.facilityViews )
			{
				facilityView.userEntity.sortLayer = facilityView.transform.GetSiblingIndex();
			}
			foreach ( ObstacleView obstacleView in m_FacilityRenderer.obstacleViews )
			{
				obstacleView.userEntity.sortLayer = obstacleView.transform.GetSiblingIndex();
			}
			foreach ( AircraftView aircraftView in m_FacilityRenderer.aircraftViews )
			{
				aircraftView.userEntity.sortLayer = aircraftView.transform.GetSiblingIndex();
			}
		}

		public void OnClick_ShowRemoveMenu()
		{
			m_RemoveListContainer.gameObject.SetActive(!m_RemoveListContainer.gameObject.activeSelf);
		}

		/// <summary>
		/// Flips label visibility and saves the new state to the user's preferences, so RefreshUI
		/// reapplies it later.
		/// </summary>
		public void OnClick_ShowNameLabels()
		{
			SetEntityLabelVisibility(!m_ShowNameLabels);
			
			UserProfile.currentUser.userPrefs.showDisplayLabels = m_ShowNameLabels;
			UserProfile.currentUser.userPrefs.SavePreferences();
		}
		
		/// <summary>
		/// The single place where m_ShowNameLabels changes, which keeps it in step with the
		/// renderer.
		/// </summary>
		void SetEntityLabelVisibility(bool isVisible)
		{
            m_ShowNameLabels = isVisible;

			if (m_ShowNameLabels)
			{
				m_FacilityRenderer.ShowEntityLabels();
			
			}
			else
			{
				m_FacilityRenderer.HideEntityLabels();
			}
		}

		/// <summary>
		/// The status menu only opens while an entity is selected.
		/// </summary>
		public void OnClick_ShowStatusMenu()
		{
			if (m_SelectedEntityView == null)
			{
				return;
			}

			m_ListBoxStatuses.gameObject.SetActive(!m_ListBoxStatuses.gameObject.activeSelf);
		}

		/// <summary>
		/// The target is the selected entity, or the current facility when nothing is selected. A
		/// facility target opens the ramp list rebuilt for it, and an aircraft or obstacle target
		/// opens the facility list.
		/// </summary>
		public void OnClick_ShowMoveMenu()
		{
			UserFacility userFacility = (m_SelectedEntityView != null ? m_SelectedEntityView.userEntity : m_CurrentUserFacility) as UserFacility;
			if (userFacility != null)
			{
				if (m_ListBoxRampsMove.gameObject.activeSelf)
				{
					m_ListBoxRampsMove.gameObject.SetActive(false);
				}
				else
				{
					PopulateRampsList(userFacility);
					m_ListBoxRampsMove.gameObject.SetActive(true);
				}
			}
			else
			{
				m_ListBoxFacilitiesMove.gameObject.SetActive(!m_ListBoxFacilitiesMove.gameObject.activeSelf);
			}
		}

		/// <summary>
		/// The fleet list is rebuilt on every click, even when that click hides it.
		/// </summary>
		public void OnClick_ShowFleetMenu()
		{
			PopulateFleetList();

			m_ListBoxFleetAircraft.gameObject.SetActive(!m_ListBoxFleetAircraft.gameObject.activeSelf);
		}

		/// <summary>
		/// Lists in-fleet aircraft whose facility on the selected date is not the current one, and
		/// reads m_CurrentUserFacility without a null check; the fleet button is enabled only when
		/// a facility is loaded.
		/// </summary>
		void PopulateFleetList()
		{
			m_ListBoxFleetAircraft.Clear();

			for ( int i = 0; i < UserProfile.currentUser.userAircraft.Count; i++ )
			{
				UserAircraft userAircraft = UserProfile.currentUser.userAircraft[ i ];

				if (userAircraft.inFleet && userAircraft.GetFacilityID(selectedDate) != m_CurrentUserFacility.id)
				{
					m_ListBoxFleetAircraft.AddItem(CreateFleetItem(userAircraft, i));
				}
			}
		}

		/// <summary>
		/// The second text line is the make and model name joined by a space; userData holds the
		/// aircraft for OnSelect_AddFleetAircraft.
		/// </summary>
		ListBoxItem CreateFleetItem(UserAircraft userAircraft, int itemIndex)
		{
			ListBoxItem item = ListBoxItem.Create(m_PrefabListBoxTextItem, userAircraft.tail, userAircraft.aircraftModel.make.makeName + " " + userAircraft.aircraftModel.modelName);
			
			item.SetColor(m_ListBoxFleetTextColor, ((itemIndex % 2) == 0) ? m_ListBoxItemBackgroundColor : Color.white);
			item.userData = userAircraft;

			return item;
		}

		public void OnClick_Remove_Cancel()
		{
			m_RemoveListContainer.SetActive(false);
		}

		/// <summary>
		/// Removes the selected entity from the facility for the selected date. An aircraft that is
		/// not in the fleet, and has no facility ID on record other than the current one, first
		/// needs a confirmation that it will be deleted.
		/// </summary>
		public void OnClick_Remove_Entity()
		{
			if (m_SelectedEntityView == null)
			{
				return;
			}

			if (m_SelectedEntityView.userEntity is UserAircraft)
			{
				UserAircraft userAircraft = (UserAircraft)m_SelectedEntityView.userEntity;
				// True when any facility ID on record for the aircraft differs from the current
				// facility's.
				bool isAssignedToFacilityForAnyDate = System.Linq.Enumerable.Any(userAircraft.GetFacilityIDs(), fid => fid != m_CurrentUserFacility.id);
				if (!userAircraft.inFleet && !isAssignedToFacilityForAnyDate)
				{
					ConfirmDialog.Create("The selected aircraft is not in a fleet and will be deleted.", "Delete", (didConfirm) =>
					{
						if(didConfirm)
						{
							RemoveSelectedEntity();
						}
					});
					return;
				}
			}

			RemoveSelectedEntity();
		}

		/// <summary>
		/// Facility ID 0 on the selected date marks the entity as placed nowhere, so
		/// OnChanged_Entity then sends the update and destroys the view.
		/// </summary>
		void RemoveSelectedEntity()
		{
			m_SelectedEntityView.userEntity.SetFacilityID(m_TimelineController.selectedDate, 0);
			OnChanged_Entity(m_SelectedEntityView);
		}

		/// <summary>
		/// Builds and shows the confirmation for removing everything from the facility on the
		/// selected date, including how many non-fleet aircraft will be deleted.
		/// </summary>
		public void OnClick_Remove_All()
		{
			if (m_CurrentUserFacility == null)
			{
				return;
			}

			int nonFleetAircraftCount = 0;
			UserAircraft[] allAircraftInFacility = UserProfile.currentUser.GetAircraftInFacility(m_TimelineController.selectedDate, m_CurrentUserFacility.id);
			for(int i = 0; i < allAircraftInFacility.Length; ++i)
			{
				// Counts aircraft that are outside the fleet and have no snapshot placing them in
				// a facility (ID above 0) on any other date.
				if (!System.Linq.Enumerable.Any(allAircraftInFacility[i].Snapshots, snapshot => snapshot.FacilityID > 0 && snapshot.date != m_TimelineController.selectedDate)
					&& !allAircraftInFacility[i].inFleet)
				{
					++nonFleetAircraftCount;
				}
			}

			bool canUpdateAircraft = UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft);
			bool canUpdateObstacles = UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles);
			
			// Example: a count of 1 gives "1 aircraft is not in the fleet", and 2 gives "2
			// aircraft are not in the fleet"; the addendum is left out without aircraft write
			// access or when the count is 0.
			string verb = (nonFleetAircraftCount == 1) ? "is" : "are";
			string addendumText = (canUpdateAircraft && nonFleetAircraftCount > 0) ?
				string.Format(" {0} aircraft {1} not in the fleet and will be deleted.", nonFleetAircraftCount, verb) :
				"";
				
			string mainText = "All aircraft and obstacles in this facility will be removed for this date.";
			if(!canUpdateAircraft)
			{
				mainText = "All obstacles in this facility will be removed for this date.";
			}
			if(!canUpdateObstacles)
			{
				mainText = "All aircraft in this facility will be removed for this date.";
			}
			ConfirmDialog.Create(mainText + addendumText, "Remove All", (didConfirm) =>
			{
				if(didConfirm)
				{
					RemoveAllEntities();
				}
			});
		}

		/// <summary>
		/// For each kind the user may write, it unplaces every entity on the selected date, sends
		/// one update per entity and removes those views from the renderer; kinds without
		/// permission are left untouched.
		/// </summary>
		void RemoveAllEntities()
		{
			if(UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles))
			{
				UserObstacle[] allObstaclesInFacility = UserProfile.currentUser.GetObstaclesInFacility(m_TimelineController.selectedDate, m_CurrentUserFacility.id);
				for(int i = 0; i < allObstaclesInFacility.Length; ++i)
				{
					allObstaclesInFacility[i].SetFacilityID(m_TimelineController.selectedDate, 0);
					UpdateObstacle(allObstaclesInFacility[i]);
				}
				m_FacilityRenderer.RemoveAllObstacles();
			}

			if(UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft))
			{
				UserAircraft[] allAircraftInFacility = UserProfile.currentUser.GetAircraftInFacility(m_TimelineController.selectedDate, m_CurrentUserFacility.id);
				for(int i = 0; i < allAircraftInFacility.Length; ++i)
				{
					allAircraftInFacility[i].SetFacilityID(m_TimelineController.selectedDate, 0);
					UpdateAircraft(allAircraftInFacility[i]);
				}
				m_FacilityRenderer.RemoveAllAircraft();
			}
			m_TimelineController.Refresh();

			m_RemoveListContainer.SetActive(false);
			RefreshUI();
		}

		/// <summary>
		/// Moves the selected entity, or the current facility when nothing is selected, to the
		/// chosen destination on the selected date, placing it at the centre of the destination's
		/// bounds.
		/// </summary>
		void OnSelect_MoveToFacility(ListBoxItem item)
		{
			CloseMenus();

			UserEntity entity = (m_SelectedEntityView != null) ? m_SelectedEntityView.userEntity : m_CurrentUserFacility;
			
			UserFacility destination = item.userData as UserFacility;
			
			// NOTE: Don't allow moving aircraft to a facility it won't fit into
			if (entity is UserAircraft)
			{
				AircraftModel aircraftModel = ((UserAircraft)entity).aircraftModel;
				// An aircraft's footprint is taken as wingspan by wingspan by tail height for the
				// door check.
				Vector3 size = new Vector3(aircraftModel.wingspan, aircraftModel.wingspan, aircraftModel.tailHeight);
				
				if(!destination.CanFitThroughDoor(size))
				{
					InfoDialog.Create(AppConstants.infoPrefix + "Aircraft will not fit through the hangar door. Check wingspan and tail height.", "OK" );
					return;
				}
			}

			entity.SetSnapshot(selectedDate, destination.id, destination.GetBounds().center);
			UpdateEntity(entity);
			
			// A moved entity view no longer belongs to the shown facility, so its view is
			// destroyed and the selection cleared; moving the facility itself only needs
			// RefreshUI.
			if(m_SelectedEntityView != null)
			{
				Destroy(m_SelectedEntityView.gameObject);
				OnSelect_Entity(null);
			}
			else
			{
				RefreshUI();
			}
			
			// The renderer rebuilds from the changed data; false means the move created an invalid
			// hierarchy, and the error dialog reports it.
			if (!m_FacilityRenderer.Refresh())
			{
				ShowError_InvalidHierarchy();
			}

			m_TimelineController.Refresh();
		}

		/// <summary>
		/// Places a fleet aircraft at the centre of the current facility on the selected date, adds
		/// its view and sends the update.
		/// </summary>
		void OnSelect_AddFleetAircraft(ListBoxItem item)
		{
			UserAircraft userAircraft = item.userData as UserAircraft;
			userAircraft.SetSnapshot(selectedDate, m_CurrentUserFacility.id, m_CurrentUserFacility.GetBounds().center);
			
			m_FacilityRenderer.AddAircraft(userAircraft);
			UpdateAircraft(userAircraft);

			CloseMenus();
			RefreshUI();
		}

		/// <summary>
		/// Writes the category index stored on the item as the entity's status, recolors the view,
		/// saves it and deselects the entity.
		/// </summary>
		void OnSelect_Status(ListBoxItem item)
		{
			if (m_SelectedEntityView == null)
			{
				return;
			}

			int status = (int)item.userData;
			m_SelectedEntityView.userEntity.status = status;
			m_SelectedEntityView.RefreshColor();
			OnChanged_Entity(m_SelectedEntityView);

			m_FacilityRenderer.DeselectEntity();

			CloseMenus();
		}

		/// <summary>
		/// Moves the renderer and any open efficiency dialog to the new date, then refreshes the
		/// buttons for what exists on it.
		/// </summary>
		void OnChanged_Date(System.DateTime newDate)
		{
			m_FacilityRenderer.SetSnapshotDate(newDate);
            m_EfficiencyDialog?.SetSnapshotDate(newDate);

			RefreshUI();
		}

		/// <summary>
		/// With a selection, it removes that entity's snapshot at resetDate after a permission
		/// check. Without one, it confirms and then removes the resetDate snapshot of every
		/// aircraft and obstacle the user may edit that is in the facility on resetDate or on the
		/// day before.
		/// </summary>
		void OnClicked_ResetDate(System.DateTime resetDate)
		{
			if (m_SelectedEntityView != null)
			{
				if (!CanEditSelectedEntity())
				{
					InfoDialog.Create(AppConstants.infoPrefix + "You do not have permission to reset the selected item.", "OK");
					return;
				}

				m_SelectedEntityView.userEntity.RemoveSnapshot(resetDate);
				UpdateEntity(m_SelectedEntityView.userEntity);
				
				OnChanged_Date(resetDate);
				m_TimelineController.Refresh();
			}
			else
			{
                bool canEditAircraft = UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft);
                bool canEditObstacles = UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles);
                if (!canEditAircraft && !canEditObstacles)
				{
					InfoDialog.Create(AppConstants.infoPrefix + "You do not have permission to reset aircraft or obstacles.", "OK");
					return;
				}

				string msg = "All aircraft and obstacles will be reset to a previous date.";
				if(!canEditAircraft)
				{
					msg = "All obstacles will be reset to a previous date.";
				}
				if(!canEditObstacles)
				{
					msg = "All aircraft will be reset to a previous date.";
				}
				ConfirmDialog.Create(AppConstants.infoPrefix + msg, "Reset", (didConfirm) =>
				{
					if (didConfirm)
					{
						if(canEditAircraft)
						{
							List<UserAircraft> resetAircraft = new List<UserAircraft>();
							resetAircraft.AddRange(UserProfile.currentUser.GetAircraftInFacility(resetDate, m_CurrentUserFacility.id));
							// Including the previous day also catches entities that were here the
							// day before but elsewhere on resetDate.
							resetAircraft.AddRange(UserProfile.currentUser.GetAircraftInFacility(resetDate.AddDays(-1), m_CurrentUserFacility.id));
							foreach (UserAircraft userAircraft in resetAircraft)
							{
								userAircraft.RemoveSnapshot(resetDate);   
							}
							UpdateAircraft(resetAircraft.ToArray());
						}
                        if(canEditObstacles)
						{
							List<UserObstacle> resetObstacles = new List<UserObstacle>();
							resetObstacles.AddRange(UserProfile.currentUser.GetObstaclesInFacility(resetDate, m_CurrentUserFacility.id));
							resetObstacles.AddRange(UserProfile.currentUser.GetObstaclesInFacility(resetDate.AddDays(-1), m_CurrentUserFacility.id));
							foreach (UserObstacle userObstacle in resetObstacles)
							{
								userObstacle.RemoveSnapshot(resetDate);
							}
							UpdateObstacles(resetObstacles.ToArray());
						}
					
						OnChanged_Date(resetDate);
						m_TimelineController.Refresh();
					}
				});
			}
		}

		/// <summary>
		/// Sends the entity's update and refreshes the timeline. When the entity now has facility
		/// ID 0 on the selected date, its view is destroyed, the selection cleared if it was the
		/// one selected, and the remove menu hidden.
		/// </summary>
		void OnChanged_Entity(EntityView entityView)
		{
			UpdateEntity(entityView.userEntity);
			m_TimelineController.Refresh();

			if (entityView.userEntity.GetFacilityID(selectedDate) == 0)
			{
				Destroy(entityView.gameObject);

				if (m_SelectedEntityView == entityView)
				{
					OnSelect_Entity(null);
				}

				m_RemoveListContainer.SetActive(false);
			}
		}

		/// <summary>
		/// Sends the matching update for the entity's runtime type; the facility check stands apart
		/// from the aircraft and obstacle chain.
		/// </summary>
		void UpdateEntity(UserEntity userEntity)
		{
			if (userEntity is UserFacility)
			{
				UpdateFacility((UserFacility)userEntity);
			}

			if (userEntity is UserAircraft)
			{
				UpdateAircraft((UserAircraft)userEntity);
			}
			else if (userEntity is UserObstacle)
			{
				UpdateObstacle((UserObstacle)userEntity);
			}
		}
		
		/// <summary>
		/// Unlike the aircraft and obstacle paths, a missing permission here skips the update
		/// without setting a discard flag, so no warning follows.
		/// </summary>
		void UpdateFacility(UserFacility userFacility)
		{
			// early-out if no permission, otherwise 400 errors will happen because server will reject these update calls
			if(!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
			{
				return;
			}
			
			ModifyUserFacilityRequest jsonRequestObj = new ModifyUserFacilityRequest(new UserFacility[] { userFacility });
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateFacility.php", jsonRequestObj));
		}

		/// <summary>
		/// Without obstacle write access it only marks that changes will be discarded; otherwise it
		/// queues a single-obstacle update.
		/// </summary>
		void UpdateObstacle(UserObstacle userObstacle)
		{
			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles))
			{
				m_WillDiscardChanges_Obstacles = true;
				return;
			}
			
			ModifyUserObstacleRequest jsonRequestObj = new ModifyUserObstacleRequest(new UserObstacle[] { userObstacle });
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateObstacle.php", jsonRequestObj));
		}

		/// <summary>
		/// Without aircraft write access it only marks that changes will be discarded; otherwise it
		/// queues a single-aircraft update.
		/// </summary>
		void UpdateAircraft(UserAircraft userAircraft)
		{
			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft))
			{
				m_WillDiscardChanges_Aircraft = true;
				return;
			}
			
			ModifyUserAircraftRequest jsonRequestObj = new ModifyUserAircraftRequest(new UserAircraft[] { userAircraft });
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateAircraft.php", jsonRequestObj));
		}

		/// <summary>
		/// Used after reordering, because changing one view's sibling index can shift the sortLayer
		/// of every view of that kind.
		/// </summary>
		void UpdateAllEntitiesOfType(UserEntity userEntity)
		{
			if (userEntity is UserFacility)
			{
				UpdateAllFacilities();
			}
			else if (userEntity is UserObstacle)
			{
				UpdateAllObstacles();
			}
			else if (userEntity is UserAircraft)
			{
				UpdateAllAircraft();
			}
		}
		
		void UpdateAllFacilities()
		{
			// Collects the facility of every facility view into one batch request.
			UpdateFacilities(new List<FacilityView>(m_FacilityRenderer.facilityViews).ConvertAll(view => view.userFacility).ToArray());
		}

		void UpdateFacilities(UserFacility[] userFacilities)
		{
			// early-out if no permission, otherwise 400 errors will happen because server will reject these update calls
			if(!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
			{
				return;
			}
			
			ModifyUserFacilityRequest jsonRequestObj = new ModifyUserFacilityRequest(userFacilities);
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateFacility.php", jsonRequestObj));
		}

		void UpdateAllObstacles()
		{
			// Collects the obstacle of every obstacle view into one batch request.
			UpdateObstacles(new List<ObstacleView>(m_FacilityRenderer.obstacleViews).ConvertAll(view => view.userObstacle).ToArray());
		}

		void UpdateObstacles(UserObstacle[] userObstacles)
		{
			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles))
			{
				m_WillDiscardChanges_Obstacles = true;
				return;
			}
			
			ModifyUserObstacleRequest jsonRequestObj = new ModifyUserObstacleRequest(userObstacles);
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateObstacle.php", jsonRequestObj));
		}

		void UpdateAllAircraft()
		{
			// Collects the aircraft of every aircraft view into one batch request through the
			// array overload.
			UpdateAircraft(new List<AircraftView>(m_FacilityRenderer.aircraftViews).ConvertAll(view => view.userAircraft).ToArray());
		}

		void UpdateAircraft(UserAircraft[] userAircraft)
		{
			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft))
			{
				m_WillDiscardChanges_Aircraft = true;
				return;
			}
			
			ModifyUserAircraftRequest jsonRequestObj = new ModifyUserAircraftRequest(userAircraft);
			RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "updateAircraft.php", jsonRequestObj));
		}

		/// <summary>
		/// Recomputes button states and the selection label from the current facility, the
		/// selection, the entity counts on the selected date and the user's permissions.
		/// </summary>
		void RefreshUI()
		{
			// Permissions
			bool hasActiveCampus = UserProfile.currentUser.HasPermission(UserPermission.ActiveCampus);
			int snapshotObstacleCount = 0;
			int snapshotAircraftCount = 0;
			
			if (m_CurrentUserFacility != null)
			{
				snapshotObstacleCount = UserProfile.currentUser.GetObstaclesInFacility(selectedDate, m_CurrentUserFacility.id).Length;
				snapshotAircraftCount = UserProfile.currentUser.GetAircraftInFacility(selectedDate, m_CurrentUserFacility.id).Length;
			}

			// Check have access to what you are trying to move
			UserFacility userFacility = null;
			if (m_SelectedEntityView is FacilityView)
			{
				userFacility = (UserFacility)m_SelectedEntityView.userEntity;
			}
			else if (m_SelectedEntityView == null)
			{
				userFacility = m_CurrentUserFacility;
			}
			
			bool hasWriteAccessToSelection = true;
			// Acting on a facility needs both the active-campus permission and facility write
			// access; other selections keep this true.
			if (userFacility != null)
			{
				if (!hasActiveCampus)
				{
					hasWriteAccessToSelection = false;
				}
				else
				{
					if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
					{
						hasWriteAccessToSelection = false;
					}
				}
			}
			
			bool hasAircraftAccess = UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft);
			bool hasObstacleAccess = UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles);

			bool canEditEntity = CanEditSelectedEntity();

			// Explicitly interactable if either any aircraft/ obstacles present, OR a specific entity is selected
			m_btnTruTow.interactable 		= m_SelectedEntityView is AircraftView;
			m_btnDisplayLabels.interactable = m_CurrentUserFacility != null;
			// Example: two obstacles on the selected date without obstacle write access, plus no
			// aircraft, leaves Remove disabled.
			m_btnRemoveMenu.interactable 	= (m_CurrentUserFacility != null) && ((snapshotObstacleCount > 0 && hasObstacleAccess) || (snapshotAircraftCount > 0 && hasAircraftAccess));
			
			m_btnMoveMenu.interactable 		= (m_CurrentUserFacility != null) && (canEditEntity && hasWriteAccessToSelection);
			
			// With nothing selected and the active-campus permission, the button reads "Place"
			// because it then moves the current facility itself.
			m_btnMoveMenu.GetComponentInChildren<Text>().text 					= (m_SelectedEntityView == null && hasActiveCampus) ? "Place" : "Move";
			m_btnMoveMenu.GetComponent<TooltipButton>().TooltipText 			= (m_SelectedEntityView == null && hasActiveCampus) ? "Place Facility" : "Move to facility";
			
			m_btnFleetMenu.interactable 	= (hasAircraftAccess && m_CurrentUserFacility != null);
			m_btnStatusMenu.interactable 	= canEditEntity && m_SelectedEntityView != null;
			m_btnRemoveEntity.interactable 	= canEditEntity && m_SelectedEntityView != null;

			if (m_CurrentUserFacility != null)
			{
				if (m_SelectedEntityView != null)
				{
					m_txtSelectedEntityLabel.text = m_SelectedEntityView.name;
				}
				else
				{
					// With nothing selected, the label shows the name of the facility that holds
					// the current one on the selected date, or stays blank when that lookup
					// returns null.
					uint parentFacilityId = m_CurrentUserFacility.GetFacilityID(selectedDate);
					UserFacility parentFacility = UserProfile.currentUser.GetUserFacilityByID(parentFacilityId);
					if (parentFacility != null)
					{
						m_txtSelectedEntityLabel.text = parentFacility.nameA + " " + parentFacility.nameB;
					}
					else
					{
						m_txtSelectedEntityLabel.text = "";
					}
				}

				// Reapplies the saved label preference on every refresh while a facility is shown.
				SetEntityLabelVisibility(UserProfile.currentUser.userPrefs.showDisplayLabels);
			}
			else
			{
				m_txtSelectedEntityLabel.text = "";
			}

			// Closes every menu whenever nothing is selected.
			if (m_SelectedEntityView == null)
			{
				CloseMenus();
			}
		}

		/// <summary>
		/// Returns false only when the selected view's kind lacks write access; no selection, or a
		/// view of any other kind, counts as editable.
		/// </summary>
		bool CanEditSelectedEntity()
		{
			if(m_SelectedEntityView is AircraftView && !UserProfile.currentUser.HasWriteAccess(WritePermission.Aircraft))
			{
				return false;
			}
			if(m_SelectedEntityView is ObstacleView && !UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles))
			{
				return false;
			}
			if(m_SelectedEntityView is FacilityView && !UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Hides every pop-up menu and clears each item's toggle, so no item still shows as chosen
		/// when a list is opened again.
		/// </summary>
		void CloseMenus()
		{
			m_ListBoxFacilitiesMove.gameObject.SetActive(false);
			m_ListBoxRampsMove.gameObject.SetActive(false);
			m_ListBoxFleetAircraft.gameObject.SetActive(false);
			m_ListBoxStatuses.gameObject.SetActive(false);
			m_RemoveListContainer.gameObject.SetActive(false);

			foreach (ListBoxItem item in m_ListBoxFacilitiesMove.GetItems())
			{
				item.GetComponent<Toggle>().isOn = false;
			}
			
			foreach (ListBoxItem item in m_ListBoxRampsMove.GetItems())
			{
				item.GetComponent<Toggle>().isOn = false;
			}

			foreach (ListBoxItem item in m_ListBoxFleetAircraft.GetItems())
			{
				item.GetComponent<Toggle>().isOn = false;
			}	

			foreach (ListBoxItem item in m_ListBoxStatuses.GetItems())
			{
				item.GetComponent<Toggle>().isOn = false;
			}	
		}
	}
}
