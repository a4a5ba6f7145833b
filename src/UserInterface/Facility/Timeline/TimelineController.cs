/*
 * Drives a twelve-month timeline that starts at today, for picking a date for one facility. Month
 * buttons are reordered so the current month comes first. Day buttons are rebuilt whenever a month
 * is shown, with past days disabled. Days and months where an aircraft moves into or out of the
 * facility are colored as changed. Selecting a day or resetting updates m_SelectedDate, then
 * raises onDateChangedCB. The reset button only raises onResetClickedCB with the current
 * selection.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Data.User;

namespace UserInterface.Facility.Timeline {
	public sealed class TimelineController : MonoBehaviour {
		[SerializeField] Color m_ButtonDefaultColor = new Color32(224, 224, 224, 255);
		[SerializeField] Color m_ButtonTodayColor = new Color32(0, 192, 0, 255);
		[SerializeField] Color m_ButtonChangedColor = new Color32(192, 0, 0, 255);
		[SerializeField] CanvasGroup m_TimelineCanvasGroup = default;
		[SerializeField] Button m_ResetButton = null;

		[SerializeField] Transform m_MonthContainer = null;
		
		[SerializeField] ToggleGroup m_DayToggleGroup = null;
		[SerializeField] Transform m_DayContainer = null;
		[SerializeField] GameObject m_DayPrefab = null;

		public DateTime selectedDate {
			get { return m_SelectedDate; }
			set { SetDate(value); }
		}

		public delegate void OnDateCallback(DateTime currentDate);
		public event OnDateCallback onDateChangedCB;
		public event OnDateCallback onResetClickedCB;

		/// <summary>
		/// Facility whose aircraft movements are highlighted; it stays zero until SetFacility is
		/// called.
		/// </summary>
		uint m_FacilityID;
		List<TimelineButton> m_MonthButtons = new List<TimelineButton>();
		/// <summary>
		/// 1-based month whose days are built in m_DayButtons. It can differ from the selected
		/// date's month.
		/// </summary>
		int m_ViewedMonth;

		List<TimelineButton> m_DayButtons = new List<TimelineButton>();
		DateTime m_SelectedDate;
		
		void Awake() {
			// Other methods index this list by month-1, so the children must be ordered January
			// first.
			foreach (Transform button in m_MonthContainer) {
				m_MonthButtons.Add(button.GetComponent<TimelineButton>());
			}

			ResetTimeline();
			gameObject.SetActive(false);
		}

		public void SetFacility(uint facilityID) {
			m_FacilityID = facilityID;
			Refresh();
		}

		public void ResetTimeline() {
			RefreshToday();

			DateTime date = DateTime.Today;
			m_ViewedMonth = date.Month;
			SetDate(date);

			bool interactable = UserProfile.currentUser.HasPermission(UserPermission.ScrubHangars);
			m_TimelineCanvasGroup.interactable = interactable;
		}
		
		void RefreshToday() {
			DateTime date = DateTime.Today;
			// Reorders sibling positions only; m_MonthButtons keeps its January-first order.
			TimelineButton[] buttons = new TimelineButton[m_MonthButtons.Count];

			for (int i=0; i < m_MonthButtons.Count; i++) {
				// Shifts each month so today's month gets index 0. For example, in March, i=2
				// (March) maps to 0 and i=0 (January) maps to -2+12=10, so February ends up last.
				int index = i - (date.Month - 1);
				if (index < 0) { index += m_MonthButtons.Count; }
				
				buttons[index] = m_MonthButtons[i];
			}
			
			foreach (TimelineButton button in buttons) {
				button.transform.SetAsLastSibling();
			}
		}

		public void OnSelect_Month(int month) {
			if (month == m_ViewedMonth) { return; }

			m_ViewedMonth = month;
			SetMonth(month);

			if (month != m_SelectedDate.Month) { return; }
			SetDay(m_SelectedDate.Day);
		}

		void OnSelect_Day(bool isOn) {
			if (!isOn) { return; }

			// Every day button shares one toggle group, so the scan finds the single button that
			// is on.
			for (int i=0; i < m_DayButtons.Count; i++) {
				if (!m_DayButtons[i].isOn) { continue; }
				
				// Day i+1 of the viewed month gets its year from GetYear, so months before today
				// fall in next year.
				DateTime date = new DateTime(GetYear(m_ViewedMonth, i+1), m_ViewedMonth, i+1);
				SetDate(date);
			}
		}

		/// <summary>
		/// Keeps the viewed month: a date in another month is selected with no day highlighted.
		/// The callback fires in both cases.
		/// </summary>
		void SetDate(DateTime date) {
			m_SelectedDate = date;
			SetMonth(m_ViewedMonth);
			
			if (m_ViewedMonth != date.Month) {
				onDateChangedCB?.Invoke(selectedDate);
				return;
			}

			SetDay(date.Day);
			onDateChangedCB?.Invoke(selectedDate);
		}

		int GetYear(int month, int day) {
			// Makes the timeline a rolling year from today. For example, on 15 March, February and
			// 10 March resolve to next year, while 15 March and April resolve to this year.
			if (month < DateTime.Today.Month) { return DateTime.Today.Year+1; }
			if (month == DateTime.Today.Month) {
				if (day < DateTime.Today.Day) { return DateTime.Today.Year+1; }
			}
			return DateTime.Today.Year;
		}
		
		void SetMonth(int month) {
			RefreshToday();

			// Passing today's day makes the current month resolve to this year, so its days before
			// today appear and are disabled.
			int year = GetYear(month, DateTime.Today.Day);
			int days = DateTime.DaysInMonth(year, month);

			// Unity destroys these at the end of the frame. Clearing the list keeps indexes in
			// line with only the new buttons.
			foreach (Transform button in m_DayContainer) {
				Destroy(button.gameObject);
			}
			m_DayButtons.Clear();
			
			for (int i=0; i < days; i++) {
				GameObject newButton = Instantiate(m_DayPrefab, m_DayContainer);
				newButton.GetComponent<Toggle>().onValueChanged.AddListener(OnSelect_Day);
				
				TimelineButton dayButton = newButton.GetComponent<TimelineButton>();
				dayButton.Initialize(m_DayToggleGroup, (i+1).ToString());
				m_DayButtons.Add(dayButton);

				if (new DateTime(year, month, i+1) < DateTime.Today) {
					dayButton.interactable = false;
				}
			}

			// m_MonthButtons is January-first, so month-1 picks the button for this month wherever
			// it is displayed.
			m_MonthButtons[month-1].SetIsOnWithoutNotify(true);
			Refresh();
		}

		void SetDay(int day) {
			// Requires m_DayButtons to be built for the month containing this day, or the index is
			// out of range.
			m_DayButtons[day-1].SetIsOnWithoutNotify(true);
		}

		public void Refresh() {
			RefreshColors();
		}

		void RefreshColors() {
			DateTime today = DateTime.Today;

			// Gathers every aircraft that is in this facility on any date, to test each one for
			// movement day by day.
			var userAircraft = UserProfile.currentUser.GetAircraftInFacilityOnAnyDate(m_FacilityID);
			for (int i=0; i < m_MonthButtons.Count; i++) {
				m_MonthButtons[i].backgroundColor = m_ButtonDefaultColor;
				m_MonthButtons[i].fontStyle = FontStyle.Normal;

				// Each month is checked in the year the rolling timeline gives it.
				int year = GetYear(i+1, today.Day);
				int daysInMonth = DateTime.DaysInMonth(year, i+1);
				bool monthChanged = false;
				for (int j=0; j < daysInMonth; j++) {
					DateTime currentDay = new DateTime(year, i+1, j+1);
					DateTime previousDay = currentDay.AddDays(-1);

					if (m_ViewedMonth == currentDay.Month) {
						m_DayButtons[j].backgroundColor = m_ButtonDefaultColor;
						m_DayButtons[j].fontStyle = FontStyle.Normal;
					}

					// Past days keep the default color and are never marked as changed.
					if (currentDay < today) { continue; }

					bool dayChanged = false;
					foreach (var aircraft in userAircraft) {
						var previousFacilityID = aircraft.GetFacilityID(previousDay);
						var currentFacilityID = aircraft.GetFacilityID(currentDay);

						// A day counts as changed when an aircraft's facility differs from the day
						// before and either side is this facility.
						if (previousFacilityID != currentFacilityID) {
							if (previousFacilityID == m_FacilityID || currentFacilityID == m_FacilityID) {
								monthChanged = true;
								dayChanged = true;
								break;
							}
						}
					}

					if (dayChanged) {
						// For a month not on view, the first change is enough to mark the month,
						// so scanning of its days stops.
						if (currentDay.Month != m_ViewedMonth) { break; }
						m_DayButtons[j].backgroundColor = m_ButtonChangedColor;
					}
				}

				if (monthChanged) {
					m_MonthButtons[i].backgroundColor = m_ButtonChangedColor;
				}
			}

			m_MonthButtons[today.Month-1].fontStyle = FontStyle.Bold;
			if (m_ViewedMonth == today.Month) {
				m_DayButtons[today.Day-1].fontStyle = FontStyle.Bold;
			}

			// Reset is offered only when the selection is not already today.
			m_ResetButton.interactable = (m_SelectedDate != today);
		}

		public void OnClick_Reset() {
			// Only notifies listeners with the current selection; the timeline itself is not reset
			// here.
			if (m_SelectedDate == DateTime.Today) { return; }
			
			onResetClickedCB?.Invoke(m_SelectedDate);
		}
	}
}
