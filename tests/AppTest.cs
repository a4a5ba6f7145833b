/*
 * Shared setup for the UI tests. The constructor starts a StandInServer, points both API URLs at
 * it, moves persistent data to a new temporary folder, logs the current user out and loads the
 * Login scene. Tests then drive the app with text commands through Program.Run, running frames
 * with Player.RunUntilIdle after each command so that web requests finish. Results are read from
 * the scene objects or from the server's stored JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Data.User;
using Example;
using Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UserInterface;

namespace Tests
{
    /// <summary>
    /// Runs the app as the example does, against a fresh in-process server: a test types the
    /// example's commands and reads what is shown.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly StandInServer m_Server = StandInServer.Start();

        protected AppTest()
        {
            Example.Scenes.Register();
            WebConfig.settings.productionAPI = m_Server.baseUrl + "api/";
            WebConfig.settings.developmentAPI = m_Server.baseUrl + "dev/api/";
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "app-test-" + Guid.NewGuid());
            // currentUser is reached through the type and outlives a test instance, so it is
            // logged out before Start loads the Login scene.
            UserProfile.currentUser.LogOut();
            Start();
        }

        /// <summary>Starts the app at the Login scene, as a new start of the player does.</summary>
        protected static void Start()
        {
            SceneManager.LoadScene("Login");
            Player.RunUntilIdle();
        }

        protected static void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                Program.Run(command);
                Player.RunUntilIdle();
            }
        }

        protected static void LogIn(string userName, string password, params string[] then)
        {
            Do("type Login/Form/UserName " + userName, "type Login/Form/Password " + password, "click Login/Form/Login");
            Do(then);
        }

        protected const string Tab = "MainMenu/Facilities/Tab/";
        protected const string Views = Tab + "View/Renderer/";
        protected static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        protected void Open(string user = "pilot", int paidLevel = 0)
        {
            m_Server.SetPaidLevel(paidLevel);
            // Logs in with the user name and a password built from it, then clicks Open on the
            // facilities entry of the main menu.
            LogIn(user, user + "123", "click MainMenu/Facilities/Open");
        }

        protected static void Facility(int index) => Do($"select {Tab}FacilityList {index}");
        protected static void Pick(string view) => Do($"toggle {Views}{view} on");
        protected static int Count(string container) => Find(Views + container).transform.childCount;

        protected JsonNode Stored(string kind, int id)
        {
            lock (m_Server.data) return m_Server.data["production"][kind].AsArray().First(e => (int)e["id"] == id);
        }

        protected uint StoredFacilityToday(string kind, int id)
        {
            // Takes the last snapshot, in array order, whose dateString is not after today;
            // yyyy-MM-dd strings sort in date order under ordinal comparison. Monitor locks are
            // re-entrant, so Stored can take the same lock again.
            lock (m_Server.data) return (uint)Stored(kind, id)["snapshots"].AsArray().Last(s => string.CompareOrdinal((string)s["dateString"], Today) <= 0)["facilityID"];
        }

        protected static GameObject Find(string path) => Program.FindObject(path);
        protected static string Text(string path) => Find(path).GetComponent<Text>().text;

        protected static bool Shown(string path)
        {
            // A null result and an ArgumentException from the lookup both count as not shown.
            try { return Find(path) != null; }
            catch (ArgumentException) { return false; }
        }
        protected static string Scene => SceneManager.GetActiveScene().name;

        public void Dispose() => m_Server.Dispose();
    }
}
