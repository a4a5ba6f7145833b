using System;

namespace Data.Json
{
    // By name and password, or by a user id and the session token of an earlier login.
    [Serializable]
    public class LoginRequest : JsonRequest
    {
        public string userName;
        public string password;

        public LoginRequest(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public LoginRequest(uint userID, string sessionToken)
        {
            this.userID = userID;
            this.sessionToken = sessionToken;
        }
    }

    [Serializable]
    public class LoginResponse : JsonResponse
    {
        public uint id;
        public string sessionToken;
        public string owner;
        public int stufe;
        public int tabAccess;
        public int writeAccess;
        public UserMessage[] messages;
        public UserAlias[] aliases;
    }

    [Serializable]
    public class UserMessage
    {
        public uint id;
        public string title;
        public string body;
        public string buttonText;
        public bool denyLogin;
    }

    [Serializable]
    public class UserAlias
    {
        public uint id;
        public string name;
    }
}
