/*
 * Tests the login flow against the test server. The cases cover good and bad credentials, a
 * refused app version, a deny message, alias choice and the inbox, data conversion, and starting
 * from a saved session, including development accounts. LogIn fills the form, and any extra
 * commands passed to it run after it; assertions check the current scene, dialogs,
 * UserProfile.currentUser and the saved credentials.
 */
using Data.User;
using UnityEngine;
using UserInterface;
using Xunit;

namespace Tests
{
    public class LoginTests : AppTest
    {
        [Fact]
        public void GoodLoginReachesTheMainMenuAndSavesTheSession()
        {
            LogIn("pilot", "pilot123");
            Assert.Equal("MainMenu", Scene);
            Assert.Equal("Line Crew", UserProfile.currentUser.alias.name);
            Assert.NotEmpty(UserProfile.currentUser.userFacilities);
            // The saved credentials return user id 1 and a non-development flag.
            Assert.True(UserProfile.GetSavedLoginCredentials(out var id, out _, out var isDev));
            Assert.Equal(1u, id);
            Assert.False(isDev);
        }

        [Fact]
        public void WrongPasswordShowsTheFormAgainClearedAndDeletesSavedCredentials()
        {
            // Credentials are saved before the failed login so the test can see that the failure
            // deletes them.
            UserProfile.currentUser.Initialize(1, "earlier", "", 0, 1, 7);
            UserProfile.currentUser.SaveLoginCredentials();
            LogIn("pilot", "wrong");
            Assert.Equal("Error: Incorrect username or password", Text("InfoDialog/Message"));
            Assert.True(Shown("Login/Form"));
            Assert.Equal("", Find("Login/Form/UserName").GetComponent<UnityEngine.UI.InputField>().text);
            Assert.False(UserProfile.GetSavedLoginCredentials(out _, out _, out _));
            Do("click InfoDialog/OK");
            Assert.False(Shown("InfoDialog"));
        }

        [Fact]
        public void OldAppVersionIsRefused()
        {
            LogIn("legacy", "legacy123");
            // The refused version message appears, and the user is left logged out.
            Assert.Equal("Error: This version of uStax is no longer supported. Please upgrade.", Text("InfoDialog/Message"));
            Assert.False(UserProfile.currentUser.isLoggedIn);
        }

        [Fact]
        public void DenyLoginMessageIsShownAndDismissingItShowsTheForm()
        {
            LogIn("blocked", "blocked123");
            // While the deny message is open, the form stays hidden.
            Assert.False(Shown("Login/Form"));
            Assert.StartsWith("Your account is suspended", Text("UserInboxMessageDialog/Message"));
            Do("click UserInboxMessageDialog/OK");
            Assert.True(Shown("Login/Form"));
            Assert.Equal("Login", Scene);
        }

        [Fact]
        public void SeveralAliasesAskForOneThenTheInboxThenTheMainMenu()
        {
            LogIn("manager", "manager123");
            // Alias entry 1 maps to alias id 3. The scene stays at Login until Next is clicked in
            // the inbox.
            Do("select UserAliasDialog/Aliases 1");
            Assert.Equal(3u, UserProfile.currentUser.alias.id);
            Assert.Equal("Login", Scene);
            Assert.True(Shown("UserInboxDialog"));
            Do("click UserInboxDialog/Next");
            Assert.Equal("MainMenu", Scene);
        }

        [Fact]
        public void DataConversionAcceptedConvertsAndLogsIn()
        {
            // The extra LogIn argument accepts the conversion prompt. The server then clears
            // needsConversion for the second organisation.
            LogIn("convert", "convert123", "click ConfirmDialog/Confirm");
            Assert.Equal("MainMenu", Scene);
            lock (m_Server.data) Assert.False((bool)m_Server.data["production"]["organisations"][1]["needsConversion"]);
        }

        [Fact]
        public void DataConversionDeclinedShowsTheFormAndEndsTheSession()
        {
            LogIn("convert", "convert123", "click ConfirmDialog/Cancel");
            Assert.True(Shown("Login/Form"));
            Assert.False(UserProfile.currentUser.isLoggedIn);
        }

        [Fact]
        public void DataConversionThatFailsShowsTheFormAgain()
        {
            LogIn("convert", "convert123");
            // The server is stopped before confirming, so the conversion request fails. The form
            // then returns with its Login button enabled.
            m_Server.Stop();
            Do("click ConfirmDialog/Confirm");
            Assert.StartsWith("Error: The request failed.", Text("InfoDialog/Message"));
            Assert.True(Shown("Login/Form"));
            Assert.True(Find("Login/Form/Login").GetComponent<UnityEngine.UI.Button>().interactable);
        }

        [Fact]
        public void SavedSessionLogsInByItselfOnTheNextStart()
        {
            LogIn("pilot", "pilot123");
            // LogOut does not remove the saved credentials here, because Start logs user 1 back in
            // by itself.
            UserProfile.currentUser.LogOut();
            Start();
            Assert.Equal("MainMenu", Scene);
            Assert.Equal(1u, UserProfile.currentUser.id);
        }

        [Fact]
        public void NameInUnderscoresLogsIntoTheDevelopmentAccounts()
        {
            // The underscores around the name switch on development mode, and the saved
            // credentials record that flag.
            LogIn("_Dev_", "dev123");
            Assert.Equal("MainMenu", Scene);
            Assert.True(WebConfig.isDevelopmentMode);
            Assert.Equal("Dev Hangar", UserProfile.currentUser.userFacilities[0].nameA);
            Assert.True(UserProfile.GetSavedLoginCredentials(out _, out _, out var isDev) && isDev);
        }
    }
}
