/*
 * Holds where one entity is on a given date: facility, position, rotation and optional in and out
 * times. With isDeleted set, it instead marks that day as a removal. Unity's serializer cannot
 * store DateTime, so the DateTime fields are mirrored into invariant-culture strings.
 * OnBeforeSerialize fills the strings and OnAfterDeserialize rebuilds the DateTime values from
 * them. The main constructor calls OnBeforeSerialize so both forms agree from the moment of
 * creation. DataEquals compares contents, with the date included only on request.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Data.Json
{
    // The state of an entity from one day on. Dates travel as strings; a tombstone marks a removed day.
    [Serializable]
    public class UserEntitySnapshot : ISerializationCallbackReceiver
    {
        /// <summary>
        /// The date carries no time part, which matches m_Date being cut to midnight in the
        /// constructor.
        /// </summary>
        private const string k_DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Times keep only minutes, so seconds and smaller are lost when the strings are read back.
        /// </summary>
        private const string k_TimeFormat = "yyyy-MM-dd HH:mm";

        [SerializeField] private string dateString;
        [SerializeField] private uint facilityID;
        [SerializeField] private Vector3 position;
        [SerializeField] private float rotation;
        /// <summary>
        /// An empty string stands for a null time; Parse fails on it and gives null again.
        /// </summary>
        [SerializeField] private string timeInString = "";
        [SerializeField] private string timeOutString = "";
        [SerializeField] private bool isDeleted;

        /// <summary>
        /// These are runtime copies rebuilt from the string fields; the serializer writes only the
        /// SerializeField strings.
        /// </summary>
        private DateTime m_Date;
        private DateTime? m_TimeIn;
        private DateTime? m_TimeOut;

        public DateTime date { get { return m_Date; } }
        public uint FacilityID { get { return facilityID; } }
        public Vector3 Position { get { return position; } }
        public float Rotation { get { return rotation; } }
        public DateTime? TimeIn { get { return m_TimeIn; } }
        public DateTime? TimeOut { get { return m_TimeOut; } }

        public UserEntitySnapshot(DateTime date, uint facilityID, Vector3 position, float rotation, DateTime? timeIn, DateTime? timeOut)
        {
            // Only the day is kept, so a value at 14:30 becomes midnight of the same day.
            m_Date = date.Date;
            this.facilityID = facilityID;
            this.position = position;
            this.rotation = rotation;
            m_TimeIn = timeIn;
            m_TimeOut = timeOut;
            // Fills the string fields now, so they match the new values even before Unity
            // serializes the object.
            OnBeforeSerialize();
        }

        /// <summary>
        /// A removal marker: all data is zero or null, and isDeleted is set after the chained
        /// constructor has run.
        /// </summary>
        public UserEntitySnapshot(DateTime date, bool isDeleted) : this(date, 0, Vector3.zero, 0, null, null)
        {
            this.isDeleted = isDeleted;
        }

        /// <summary>
        /// isDeleted is not a parameter of the chained constructor, so it is copied in the body.
        /// </summary>
        public UserEntitySnapshot(UserEntitySnapshot other) : this(other.m_Date, other.facilityID, other.position, other.rotation, other.m_TimeIn, other.m_TimeOut)
        {
            isDeleted = other.isDeleted;
        }

        /// <summary>
        /// Compares facility, position, rotation and the in/out times; the date only when compareDates
        /// is true (a snapshot carried forward from an earlier day holds the same data).
        /// </summary>
        public bool DataEquals(UserEntitySnapshot other, bool compareDates)
        {
            // A null other gives false. Rotation is compared with a tolerance so float rounding
            // does not count as a change, and Unity's Vector3 == is likewise approximate.
            return other != null && facilityID == other.facilityID && position == other.position &&
                Mathf.Approximately(rotation, other.rotation) && m_TimeIn == other.m_TimeIn &&
                m_TimeOut == other.m_TimeOut && isDeleted == other.isDeleted && (!compareDates || m_Date == other.m_Date);
        }

        public void OnBeforeSerialize()
        {
            dateString = m_Date.ToString(k_DateFormat, CultureInfo.InvariantCulture);
            timeInString = m_TimeIn?.ToString(k_TimeFormat, CultureInfo.InvariantCulture) ?? "";
            timeOutString = m_TimeOut?.ToString(k_TimeFormat, CultureInfo.InvariantCulture) ?? "";
        }

        public void OnAfterDeserialize()
        {
            // m_Date is not nullable, so an empty or malformed date string becomes
            // default(DateTime).
            m_Date = Parse(dateString, k_DateFormat) ?? default(DateTime);
            m_TimeIn = Parse(timeInString, k_TimeFormat);
            m_TimeOut = Parse(timeOutString, k_TimeFormat);
        }

        /// <summary>
        /// The text must match the format exactly under the invariant culture; null, empty or any
        /// other text gives null.
        /// </summary>
        private static DateTime? Parse(string text, string format)
        {
            DateTime result;
            return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : (DateTime?)null;
        }
    }
}
