/*
 * Runs the login screen. On wake it either logs in again with a saved user ID and session token or
 * pre-fills a remembered user name; the button or Enter then submits the name and password. Both
 * paths post a login request to login.php and hand it to the OnLoginResponse coroutine, which
 * branches on the response's error number. A successful login runs a chain of callbacks: alias
 * selection, the optional inbox, app data, obstacle images and the user profile, then it saves or
 * deletes the credentials and loads the MainMenu scene. Failures go through OnLoginFailed, which
 * resets the form. m_ProgressDialog is shared by the data-update step and the image-download step.
 */
using Data;
using Data.Json;
using Data.User;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UserInterface;
using UserInterface.Dialogs;

namespace Scenes
{
    /// <summary>
    /// Controls the login screen.
    /// </summary>
    public class LoginController : MonoBehaviour
    {
        #region Fields
        /// <summary>
        /// Its height is forced back to a fixed value every frame in LateUpdate.
        /// </summary>
        [SerializeField]
        private RectTransform m_InputFieldContainer;
        [SerializeField]
        private GameObject m_LoginForm;
        [SerializeField]
        private InputField m_InputUserName = null;
        [SerializeField]
        private InputField m_InputPassword = null;
        [SerializeField]
        private Toggle m_RememberUserName;
        [SerializeField]
        private Button m_btnLogin = null;

        /// <summary>
        /// Holds the progress dialog that is currently open, either the data-update dialog or the
        /// image-download dialog. The matching completion handler closes it through this field, so
        /// the two steps must not overlap.
        /// </summary>
        private ProgressDialog m_ProgressDialog;
        #endregion // Fields
        

        #region Overrides
        private void Awake()
        {
            // Clears any session left from before, so both the auto-login path and the manual path
            // start logged out.
            UserProfile.currentUser.LogOut();
            BackgroundController.visible = true;

            // If we have login credentials saved from a previous session, try to log in automatically
            if (AppConstants.rememberLoginCredentials
                && UserProfile.GetSavedLoginCredentials(out uint userID, out string sessionToken, out bool isDevAccount))
            {
                // The saved development flag is applied before the token request is built, so the
                // mode matches the account that was saved.
                WebConfig.SetDevelopmentMode(isDevAccount);
                LoginWithToken(userID, sessionToken);
            }
            else
            {
                // Pre-fills the last remembered name. SetIsOnWithoutNotify turns the toggle on
                // only if a name was found, and it does not fire OnToggle_RememberUserName, which
                // would delete the key if called with false.
                m_InputUserName.text = PlayerPrefs.GetString("LoginCredentials_UserName");
                m_RememberUserName.SetIsOnWithoutNotify(!string.IsNullOrEmpty(m_InputUserName.text));
            }
        }

        private void LateUpdate()
        {
            // Runs after every Update, so the container's vertical size is reset to this value
            // whatever the layout changed earlier in the frame.
            m_InputFieldContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1244f);
        }
        #endregion // Overrides


        #region Public Methods
        /// <summary>
        /// Only unticking acts, and it removes the stored name at once. Ticking stores nothing
        /// until a login succeeds (case 1 in OnLoginResponse).
        /// </summary>
        public void OnToggle_RememberUserName(bool isOn)
        {
            if (!isOn)
            {
                PlayerPrefs.DeleteKey("LoginCredentials_UserName");
            }
        }

        public void OnEndEdit_InputField()
        {
            // End-edit also fires when focus leaves the field, so the form is submitted only if
            // Return was pressed this frame.
            if (!Input.GetKeyDown(KeyCode.Return))
            {
                return;
            }

            OnClick_Login();
        }

        public void OnClick_Login()
        {
            // Blocks a second submit while a request is in flight. Login and LoginWithToken
            // disable the button, and only OnLoginFailed enables it again.
            if (!m_btnLogin.interactable)
            {
                return;
            }

            // The name is lowercased before the check. For example, "_Admin_" becomes "_admin_",
            // matches, turns on development mode and is sent as "admin". A lone "_" fails the
            // Length > 1 test and is sent unchanged.
            string userName = m_InputUserName.text.ToLowerInvariant();
            // If the user name begins and ends with an underscore, assume it's a developer account
            if (userName.Length > 1 && userName.StartsWith("_") && userName.EndsWith("_"))
            {
                WebConfig.SetDevelopmentMode(true);
                userName = userName.Substring(1, userName.Length - 2);
            }
            else
            {
                // Cleared explicitly, so a development flag from an earlier attempt or a saved
                // session does not carry over.
                WebConfig.SetDevelopmentMode(false);
            }

            // Only the name is lowercased; the password is sent exactly as typed.
            Login(userName, m_InputPassword.text);
        } 
        #endregion // Public Methods


        #region Private Methods
        /// <summary>
        /// Begins the login process.
        /// </summary>
        /// <param name="userName">The username entered by the user.</param>
        /// <param name="password">The password entered by the user.</param>
        private void Login(string userName, string password)
        {
            AppConstants.LogVerbose("Login initiated.");

            // The form is hidden and the button disabled until the outcome is known; OnLoginFailed
            // restores both.
            m_LoginForm.SetActive(false);
            m_btnLogin.interactable = false;

            LoginRequest jsonRequest = new LoginRequest(userName, password);
            TeldelixWebRequest<LoginResponse> request = new TeldelixWebRequest<LoginResponse>(WebConfig.webHostAPI + "login.php", jsonRequest);
            request.canUserRetry = false;
            request.ignoreFatalErrors = true;
            StartCoroutine(OnLoginResponse(request));
        }
        /// <summary>
        /// Begins the login process with a session token.
        /// </summary>
        /// <param name="userID">The ID of the user.</param>
        /// <param name="sessionToken">The session token.</param>
        private void LoginWithToken(uint userID, string sessionToken)
        {
            AppConstants.LogVerbose("Login with token initiated.");

            m_LoginForm.SetActive(false);
            m_btnLogin.interactable = false;

            // Same flow as Login, except the request carries the saved ID and token instead of a
            // name and password. OnLoginResponse handles both kinds of request the same way.
            LoginRequest jsonRequest = new LoginRequest(userID, sessionToken);
            TeldelixWebRequest<LoginResponse> request = new TeldelixWebRequest<LoginResponse>(WebConfig.webHostAPI + "login.php", jsonRequest);
            request.canUserRetry = false;
            request.ignoreFatalErrors = true;
            StartCoroutine(OnLoginResponse(request));
        }

        /// <summary>
        /// Processes the result of a login attempt.
        /// </summary>
        /// <param name="request">The WebRequest object containing the response data.</param>
        private IEnumerator OnLoginResponse(TeldelixWebRequest<LoginResponse> request)
        {
            // Logs out again before sending, so a user initialized by an earlier attempt (for
            // example case 3 followed by a decline) is cleared.
            UserProfile.currentUser.LogOut();

            yield return request.SendWebRequest();

            // Transport errors and HTTP errors are handled first; only a completed request reaches
            // the error-number switch.
            if (request.isNetworkError)
            {
                // There was connection error
                Debug.LogWarning("Network Error: " + request.error);
                InfoDialog.Create(AppConstants.errorPrefix + "Failed to connect, please try again.\n\nDetails: " + request.error, "OK", null);
                OnLoginFailed();
                yield break;
            }
            else if (request.isHttpError)
            {
                // There was an HTTP error on the web server
                Debug.LogWarning("HTTP Code: " + request.responseCode.ToString());
                InfoDialog.Create(AppConstants.errorPrefix + "HTTP Error: " + request.responseCode.ToString(), "OK", null);
                OnLoginFailed();
                yield break;
            }
            else
            {
                // The request completed
                AppConstants.LogVerbose("Login response received.");

                LoginResponse responseData = request.response;

                AppConstants.LogVerbose("Login response json code: " + responseData.error.err_numb);

                // Case 1 continues the login. Case 3 continues only if the user confirms. Every
                // other value ends in OnLoginFailed, and unknown values are reported through
                // request.ShowError.
                switch (responseData.error.err_numb)
                {
                    case 0:
                        // Login failed
                        InfoDialog.Create(AppConstants.errorPrefix + "Failed to connect, please try again.\nJSON Code: 0", "OK", null);
                        OnLoginFailed();
                        break;
                    // The user is initialized before the name is saved and before alias selection,
                    // so the later steps in the chain run with the new session.
                    case 1:
                        // Login succeeded
                        UserProfile.currentUser.Initialize(responseData.id, responseData.sessionToken, responseData.owner, responseData.stufe, responseData.tabAccess, responseData.writeAccess);

                        // Save the user's name if requested
                        if (m_RememberUserName.isOn)
                        {
                            // Stores the field text as typed, not the lowercased or stripped name.
                            // A development name such as "_x_" therefore comes back with its
                            // underscores and is detected again on the next login.
                            PlayerPrefs.SetString("LoginCredentials_UserName", m_InputUserName.text);
                            PlayerPrefs.Save();
                        }

                        if (responseData.messages != null && responseData.messages.Length > 0)
                        {
                            // Check messages for account-breaking issues
                            UserMessage accountMessage = null;
                            foreach (UserMessage message in responseData.messages)
                            {
                                // The first message with denyLogin set wins; any later messages
                                // are not checked.
                                if (message.denyLogin)
                                {
                                    accountMessage = message;
                                    break;
                                }
                            }

                            // The blocking message is shown with OnLoginFailed as its dismiss
                            // callback, so the form only comes back after the user closes the
                            // dialog.
                            if (accountMessage != null)
                            {
                                // Break-away message found; show it and cancel login
                                InfoDialog.Create("Dialogs/UserInboxMessageDialog", accountMessage.body, accountMessage.buttonText, OnLoginFailed);
                            }
                            else
                            {
                                // The alias is chosen first; the inbox then opens with
                                // FetchAppData as its close callback, so app data loads only after
                                // the inbox is dismissed.
                                TrySelectAlias(responseData, () =>
                                {
                                    AppConstants.LogVerbose("View inbox.");
                                    UserInboxDialog.Create(responseData.messages, FetchAppData);
                                });
                            }
                        }
                        else
                        {
                            // With no messages, the chain goes straight from alias selection to
                            // FetchAppData.
                            TrySelectAlias(responseData, FetchAppData);
                        }
                        break;
                    case 2:
                        // Username / Password Error
                        InfoDialog.Create(AppConstants.errorPrefix + "Incorrect username or password", "OK", null);
                        OnLoginFailed();
                        break;
                    // The user is initialized as in case 1 before the confirm dialog appears.
                    // OnUpdateDataCallback either sends the conversion request or undoes the
                    // login.
                    case 3:
                        // Data Conversion Needed
                        UserProfile.currentUser.Initialize(responseData.id, responseData.sessionToken, responseData.owner, responseData.stufe, responseData.tabAccess, responseData.writeAccess);
                        ConfirmDialog.Create("We must update your organization's data to work with this version of uStax."
                            +"\n\nOlder versions of uStax will no longer be compatible."
                            +"\n\nDo you want to update now?", "Update", OnUpdateDataCallback);
                        break;
                    case 4:
                        // App Version is outdated, needs an upgrade
                        InfoDialog.Create(AppConstants.errorPrefix + "This version of uStax is no longer supported. Please upgrade.", "OK", null);
                        OnLoginFailed();
                        break;
                    case 5:
                        // User's account has been locked
                        InfoDialog.Create(AppConstants.errorPrefix + "This account has been locked.\n\nPlease try again later.", "OK", null);
                        OnLoginFailed();
                        break;
                    case 6:
                        // The server is disabled
                        InfoDialog.Create(AppConstants.errorPrefix + responseData.error.err_desc, "OK", null);
                        OnLoginFailed();
                        break;
                    default:
                        request.ShowError();
                        OnLoginFailed();
                        break;
                }
            }
        }
        
        /// <summary>
        /// Deletes any saved credentials so a rejected token is not replayed on the next launch. It
        /// also blanks both fields, which overwrites the name pre-filled in Awake.
        /// </summary>
        private void OnLoginFailed()
        {
            AppConstants.LogVerbose("Login failed.");

            // Clear any saved credentials if we failed to log in
            UserProfile.DeleteSavedLoginCredentials();

            m_InputUserName.text = "";
            m_InputPassword.text = "";
            m_LoginForm.SetActive(true);
            m_btnLogin.interactable = true;
        }
        /// <summary>
        /// Called after the user has seen the update data confirmation.
        /// </summary>
        /// <param name="didConfirm">If true, updates the user's database.</param>
        private void OnUpdateDataCallback(bool didConfirm)
        {
            if (didConfirm)
            {
                // The progress dialog is bound to the underlying request before the coroutine
                // sends it, so it tracks the whole transfer.
                JsonRequest jsonRequest = new JsonRequest();
                TeldelixWebRequest<JsonResponse> request = new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "convertData.php", jsonRequest);
                request.canUserRetry = false;
                request.ignoreFatalErrors = true;
                m_ProgressDialog = ProgressDialog.Create("Updating Data...");
                m_ProgressDialog.SetProgress(request.request);
                StartCoroutine(OnUpdateResponse(request));
            }
            else
            {
                OnLoginFailed();
                // Declining resets the form and also asks for a logout, because case 3 had already
                // initialized the user.
                UserProfile.currentUser.RequestLogOut(null);
            }
        }

        private IEnumerator OnUpdateResponse(TeldelixWebRequest<JsonResponse> request)
        {
            yield return request.SendWebRequest();

            // Closed before any branch, so the dialog never stays open after a failure.
            m_ProgressDialog.Close();

            // Uses the combined isError check rather than the separate network and HTTP checks
            // used in OnLoginResponse.
            if (request.isError)
            {
                // There was connection error
                request.ShowError();
                OnLoginFailed();
                yield break;
            }
            else if (request.response.error.err_numb == 1) // 1 is Success
            {
                // On success this path goes straight to FetchAppData; it skips alias selection and
                // the inbox.
                FetchAppData();
            }
            else
            {
                request.ShowError();
                OnLoginFailed();
            }
        }

        /// <summary>
        /// With more than one alias, a picker dialog opens and the callback runs after the choice.
        /// With exactly one, it is set directly. With none, an error is logged and the chain
        /// continues. In every case onSelectCompleteCB runs once.
        /// </summary>
        private void TrySelectAlias(LoginResponse responseData, System.Action onSelectCompleteCB)
        {
            if (responseData.aliases.Length > 1)
            {
                AppConstants.LogVerbose("Select alias.");
                UserAliasDialog.Create(responseData.aliases,
                        (UserAlias alias) =>
                        {
                            UserProfile.currentUser.SetAlias(alias);
                            AppConstants.LogVerbose("Alias set to '" + alias.name + "'.");
                            onSelectCompleteCB?.Invoke();
                        }
                    );
            }
            else if (responseData.aliases.Length > 0)
            {
                UserProfile.currentUser.SetAlias(responseData.aliases[0]);
                AppConstants.LogVerbose("Alias set to '" + responseData.aliases[0].name + "'.");
                onSelectCompleteCB?.Invoke();
            }
            else
            {
                Debug.LogError("No alias found.");
                onSelectCompleteCB?.Invoke();
            }
        }

        private void FetchAppData()
        {
            AppConstants.LogVerbose("Fetching app data...");
            // Passes this controller and OnFetchDataComplete as the continuation of the login
            // chain.
            AppData.Initialize(this, OnFetchDataComplete);
        }
        private void OnFetchDataComplete()
        {
            AppConstants.LogVerbose("App data fetched.");

            // Fetch obstacle images
            AppConstants.LogVerbose("Downloading obstacle images...");
            m_ProgressDialog = ProgressDialog.Create("Downloading Images...");
            // The value returned by the download call drives the progress dialog;
            // OnFetchObstacleImagesComplete closes it through m_ProgressDialog.
            m_ProgressDialog.SetProgress(AppData.DownloadObstacleImages(OnFetchObstacleImagesComplete));
        }

        private void OnFetchObstacleImagesComplete()
        {
            m_ProgressDialog.Close();

            AppConstants.LogVerbose("Fetching user profile...");

            // Requests only the Essential part of the profile before leaving the login scene.
            UserProfile.currentUser.GetProfile(this, OnFetchProfileComplete, UserProfile.DataType.Essential);
        }
        private void OnFetchProfileComplete()
        {
            AppConstants.LogVerbose("User profile fetched.");

            // Credentials are written only here, after every fetch has finished. A failure earlier
            // in the chain goes through OnLoginFailed, which deletes them instead.
            if (AppConstants.rememberLoginCredentials)
            {
                UserProfile.currentUser.SaveLoginCredentials();
            }
            else
            {
                UserProfile.DeleteSavedLoginCredentials();
            }

            AppConstants.LogVerbose("Loading main menu...");

            // The scene is loaded by name, so it must be in the build's scene list.
            SceneManager.LoadScene("MainMenu");
        }
        #endregion // Private Methods
    }
}
