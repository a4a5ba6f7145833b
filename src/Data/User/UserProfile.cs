/*
 * Holds the signed-in account as one static instance that other code reads directly, for example
 * UserFacility for backgrounds and parent facilities. Initialize sets the session, and permissions
 * are checked either as bits of tabAccess and writeAccess or as a level in stufe. FetchProfile
 * loads facilities, aircraft, obstacles, backgrounds and preferences from the web API. It merges
 * them into the existing lists in place, so entity objects held elsewhere stay current. LogOut
 * clears everything locally, and RequestLogOut first tells the server. The session can be saved to
 * PlayerPrefs so the next start can log in without asking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Data.Json;
using Systems;
using UnityEngine;
using UserInterface;

namespace Data.User
{
    // The signed-in account and the data it owns.
    public class UserProfile
    {
        public static UserProfile currentUser { get; } = new UserProfile();

        public UserPrefs userPrefs = new UserPrefs();
        public List<UserFacility> userFacilities = new List<UserFacility>();
        public List<UserAircraft> userAircraft = new List<UserAircraft>();
        public List<UserObstacle> obstacles = new List<UserObstacle>();
        /// <summary>
        /// Keyed by facility id, so a facility has at most one background.
        /// </summary>
        public Dictionary<uint, UserFacilityBackground> facilityBackgrounds = new Dictionary<uint, UserFacilityBackground>();
        /// <summary>
        /// Compared against UserPermission values in HasPermission.
        /// </summary>
        public int stufe;                               // Paid level.

        public enum DataType { Essential }

        public uint id;
        public string sessionToken;
        public string owner;
        public int tabAccess;
        public int writeAccess;
        public UserAlias alias;

        /// <summary>
        /// LogOut sets the token to null, which makes this false.
        /// </summary>
        public bool isLoggedIn { get { return !string.IsNullOrEmpty(sessionToken); } }

        public void Initialize(uint id, string sessionToken, string owner, int stufe, int tabAccess, int writeAccess)
        {
            this.id = id;
            this.sessionToken = sessionToken;
            this.owner = owner;
            this.stufe = stufe;
            this.tabAccess = tabAccess;
            this.writeAccess = writeAccess;
        }

        public void SetAlias(UserAlias alias)
        {
            this.alias = alias;
        }

        // Forgets the session and the account's data here; saved credentials stay.
        public void LogOut()
        {
            Initialize(0, null, null, 0, 0, 0);
            alias = null;
            userPrefs = new UserPrefs();
            // The lists are cleared in place, so references to them elsewhere still point at the
            // same, now empty, lists.
            userFacilities.Clear();
            userAircraft.Clear();
            obstacles.Clear();
            facilityBackgrounds.Clear();
        }

        // Ends the session on the server, then here.
        public void RequestLogOut(Action onCompleteCB)
        {
            // Runs on CoroutineBehaviour's persistent object, so a scene change does not stop the
            // logout.
            CoroutineBehaviour.instance.StartCoroutine(SendLogOut(onCompleteCB));
        }

        private IEnumerator SendLogOut(Action onCompleteCB)
        {
            var request = new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "logout.php", new JsonRequest());
            request.canUserRetry = false;
            request.ignoreFatalErrors = true;
            yield return request.SendWebRequest();
            // Runs after the request whatever its result, so the local data is cleared even if the
            // server call failed.
            LogOut();
            onCompleteCB?.Invoke();
        }

        public bool HasTabAccess(TabPermission permission)
        {
            // A bit test: for example, tabAccess 1 grants Facilities.
            return (tabAccess & (int)permission) != 0;
        }

        public bool HasWriteAccess(WritePermission permission)
        {
            // For example, writeAccess 5 (1 + 4) grants Facilities and Aircraft but not Obstacles.
            return (writeAccess & (int)permission) != 0;
        }

        // Loads the account's preferences, facilities, aircraft, obstacles and backgrounds.
        public void GetProfile(MonoBehaviour host, Action onCompleteCB, DataType dataType)
        {
            var request = new ProfileRequest();
            request.dataType = (int)dataType;
            host.StartCoroutine(FetchProfile("getProfile.php", request, onCompleteCB, null));
        }

        // Reloads one facility with what is in it and its background.
        public void GetUserFacility(uint facilityID, MonoBehaviour host, Action onSuccessCB, Action onFailureCB)
        {
            var request = new ProfileRequest();
            // A non-zero facilityID also makes FetchProfile drop that facility's old background
            // before adding the ones received.
            request.facilityID = facilityID;
            // The coroutine runs on host, so destroying host stops the fetch and no callback is
            // called.
            host.StartCoroutine(FetchProfile("getFacility.php", request, onSuccessCB, onFailureCB));
        }

        private IEnumerator FetchProfile(string endpoint, ProfileRequest jsonRequest, Action onSuccessCB, Action onFailureCB)
        {
            var request = new TeldelixWebRequest<ProfileResponse>(WebConfig.webHostAPI + endpoint, jsonRequest);
            yield return request.SendWebRequest();
            // err_numb 1 is the success code (ErrorCode.OK); any other code counts as a failure.
            if (request.isError || request.response.error.err_numb != 1)
            {
                // Without its data the account can't be used: an unanswered request ends the session.
                if (!request.isError)
                {
                    // The server answered with an error code, so the error is shown and the
                    // session is kept.
                    request.ShowError();
                }
                else
                {
                    request.LogOut();
                }
                onFailureCB?.Invoke();
                yield break;
            }

            var response = request.response;
            if (response.prefs != null)
            {
                // Preferences are replaced only when the answer includes them; the entity lists
                // are merged instead.
                userPrefs = response.prefs;
            }
            // Merge treats a null array as empty, so any missing list leaves the held list
            // unchanged.
            Merge(userFacilities, response.facilities);
            Merge(userAircraft, response.aircraft);
            Merge(obstacles, response.obstacles);
            if (jsonRequest.facilityID != 0)
            {
                // Removed first so that a background deleted on the server also disappears here; a
                // full profile load sends id 0 and removes nothing.
                facilityBackgrounds.Remove(jsonRequest.facilityID);
            }
            foreach (var background in response.backgrounds ?? new UserFacilityBackground[0])
            {
                // The indexer overwrites any held background with the same facility id.
                facilityBackgrounds[background.facilityID] = background;
            }
            onSuccessCB?.Invoke();
        }

        // An entity of the answer overwrites the one with its id in place, so whoever holds it
        // sees the fresh data; new ones are added.
        private static void Merge<T>(List<T> entities, T[] received) where T : UserEntity
        {
            foreach (var entity in received ?? new T[0])
            {
                // A linear search by id is done for each received entity.
                var held = entities.Find(e => e.id == entity.id);
                if (held == null)
                {
                    entities.Add(entity);
                    continue;
                }
                // Walks from the received entity's own type up to object, copying fields declared
                // at each level, including private ones. This way fields inherited from UserEntity
                // are copied as well.
                for (var type = entity.GetType(); type != typeof(object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Reference-type fields such as arrays are assigned, not cloned, so held
                        // and the received entity then share them.
                        field.SetValue(held, field.GetValue(entity));
                    }
                }
            }
        }

        // The session is saved with its development mode, so the next start logs in by itself.
        public void SaveLoginCredentials()
        {
            // Stored as strings; GetSavedLoginCredentials parses them back.
            PlayerPrefs.SetString("LoginCredentials_UserID", id.ToString());
            PlayerPrefs.SetString("LoginCredentials_SessionToken", sessionToken);
            PlayerPrefs.SetString("LoginCredentials_IsDevAccount", WebConfig.isDevelopmentMode.ToString());
            PlayerPrefs.Save();
        }

        public static bool GetSavedLoginCredentials(out uint userID, out string sessionToken, out bool isDevAccount)
        {
            sessionToken = PlayerPrefs.GetString("LoginCredentials_SessionToken");
            // A missing or malformed value leaves isDevAccount false, because TryParse sets false
            // on failure.
            bool.TryParse(PlayerPrefs.GetString("LoginCredentials_IsDevAccount"), out isDevAccount);
            // True only when the id parses and the token is non-empty; the out values are set in
            // every case.
            return uint.TryParse(PlayerPrefs.GetString("LoginCredentials_UserID"), out userID) && !string.IsNullOrEmpty(sessionToken);
        }

        public static void DeleteSavedLoginCredentials()
        {
            PlayerPrefs.DeleteKey("LoginCredentials_UserID");
            PlayerPrefs.DeleteKey("LoginCredentials_SessionToken");
            PlayerPrefs.DeleteKey("LoginCredentials_IsDevAccount");
            PlayerPrefs.Save();
        }

        public bool HasPermission(UserPermission permission)
        {
            // A level comparison: stufe 3 grants ScrubHangars, CAD and TruTow but not TruView.
            return stufe >= (int)permission;
        }

        public UserAircraft[] GetAircraftInFacility(DateTime date, uint facilityID)
        {
            // Each aircraft's facility is taken for the given date through GetFacilityID.
            return userAircraft.Where(a => a.GetFacilityID(date) == facilityID).ToArray();
        }

        // Aircraft having a snapshot in the facility on any date.
        public List<UserAircraft> GetAircraftInFacilityOnAnyDate(uint facilityID)
        {
            return userAircraft.Where(a => a.Snapshots.Any(s => s.FacilityID == facilityID)).ToList();
        }

        public UserObstacle[] GetObstaclesInFacility(DateTime date, uint facilityID)
        {
            return obstacles.Where(o => o.GetFacilityID(date) == facilityID).ToArray();
        }

        // Null when the id is 0 or unknown.
        public UserFacility GetUserFacilityByID(uint id)
        {
            // Id 0 returns null without searching; otherwise the first facility with a matching id
            // is returned.
            return id == 0 ? null : userFacilities.Find(f => f.id == id);
        }
    }
}
