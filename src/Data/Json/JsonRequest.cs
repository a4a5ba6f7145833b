using System;
using Data.User;
using UserInterface;

namespace Data.Json
{
    // Base of every request to the web API: the session and the app's version.
    [Serializable]
    public class JsonRequest
    {
        public uint userID;
        public string sessionToken;
        public uint aliasID;
        public string appVersion = AppConstants.appVersion;

        public JsonRequest()
        {
            var user = UserProfile.currentUser;
            userID = user.id;
            sessionToken = user.sessionToken;
            aliasID = user.alias != null ? user.alias.id : 0;
        }
    }

    // Base of every answer of the web API; error.err_numb 1 is success.
    [Serializable]
    public class JsonResponse
    {
        public JsonError error = new JsonError();
    }

    [Serializable]
    public class JsonError
    {
        public int err_numb;
        public string err_desc;
    }
}
