/*
 * Holds the signed-in user's state and fills it through the API handler captured at construction.
 * Authorization obtains a session id, and LoadUserData fetches the profile for that session or for
 * one passed in. Logout ends the session on the server and clears the main fields. Results come
 * back as enum values rather than exceptions, with the API connection error singled out as
 * BadConnection.
 */
using System;
using System.Windows;

namespace CyneNex.Sources
{
    class User
    {
        private bool _Authorized = false;
        private int _UID;
        private string _UUID;
        private string _Login;
        private string _Avatar16;
        private string _Avatar32;
        private string _Avatar64;
        private string _Session;
        private string _UserStatus;
        private API _API;

        public bool Authorized => _Authorized;
        public string Login => _Login;
        public string Avatar16 => _Avatar16;
        public string Avatar32 => _Avatar32;
        public string Avatar64 => _Avatar64;
        public string Session => _Session;
        public string UserStatus => _UserStatus;
        public int UID => _UID;
        public string UUID => _UUID;

        /// <summary>
        /// Config.APIHandler must be set before any User is created; the handler is kept for the
        /// life of the instance.
        /// </summary>
        public User()
        {
            if (Config.APIHandler == null)
                throw new Exception("Попытка обращения к несозданному api-обработчику.");
            _API = Config.APIHandler;
        }

        public UserAuthResult Authorization(string login, string password)
        {
            // Both login and password are trimmed before sending, so leading or trailing spaces
            // are never part of the password sent.
            APILoginResponse response = _API.Login(login.Trim(), password.Trim());
            if (response.Reason == API.ConnectionError)
                return UserAuthResult.BadConnection;
            if (response.Login)
            {
                Logger.AddToLog("Authentication is successful");
                _Session = response.SessID;
                _Authorized = true;
                return UserAuthResult.Successful;
            }
            else
            {
                Logger.AddToLog("Authentication failed.");
                // The reasons "not_activated" and "purchased_account" get their own results; any
                // other reason counts as incorrect data.
                if (response.Reason == "not_activated")
                    return UserAuthResult.NotActivated;
                if (response.Reason == "purchased_account")
                    return UserAuthResult.PurchasedAccount;
                return UserAuthResult.IncorrectData;
            }                
        }

        public UserDataResult LoadUserData(string session = "")
        {
            // An empty argument uses the session from Authorization. A non-empty one is used
            // instead and, on success, is adopted and marks the user authorized, which restores a
            // login from a saved session without a password.
            APIDataResponse response = _API.GetUserData(!session.Equals(string.Empty) ? session : _Session);
            if (response.Reason == API.ConnectionError)
                return UserDataResult.BadConnection;
            if (response.Data)
            {
                if (!session.Equals(string.Empty))
                {
                    _Authorized = true;
                    _Session = session;
                }
                _Login = response.Login;
                _UserStatus = response.Status;
                _UID = response.UID;
                _UUID = response.UUID;
                _Avatar16 = response.Avatar16;
                _Avatar32 = response.Avatar32;
                _Avatar64 = response.Avatar64;
                return UserDataResult.Successful;
            }
            else
            {
                Logger.AddToLog("Error getting user data.");
                return UserDataResult.IncorrectSessid;
            }
        }

        /// <summary>
        /// Does nothing when not authorized. UID, UUID and the avatar fields keep their values
        /// after logout.
        /// </summary>
        public void Logout()
        {
            if (_Authorized)
            {
                _API.Logout(_Session);
                _Authorized = false;
                _Login = null;
                _Session = null;
                _UserStatus = null;
            }
        }       
    }
}
