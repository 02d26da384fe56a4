/*
 * Covers User sign-in: the result of Authorization for each server answer, LoadUserData by current
 * or saved session, and Logout. ConfigManager keeps the session and login between instances.
 */
using CyneNex.Sources;
using Xunit;

namespace CyneNex.Tests
{
    public class UserTests : Fixture
    {
        [Fact]
        public void AuthorizationAnswersEachOutcomeAndLoadsTheUser()
        {
            // Before StartServer the API cannot be reached, which gives BadConnection rather than
            // IncorrectData.
            Assert.Equal(UserAuthResult.BadConnection, Config.CurrentUser.Authorization("player", "secret"));
            StartServer();
            Assert.Equal(UserAuthResult.IncorrectData, Config.CurrentUser.Authorization("player", "wrong"));
            Assert.Equal(UserAuthResult.NotActivated, Config.CurrentUser.Authorization("newbie", "newbie-pass"));
            Assert.Equal(UserAuthResult.PurchasedAccount, Config.CurrentUser.Authorization("notch", "notch-pass"));
            // The login padded with spaces still succeeds, and the later LoadUserData reports
            // Login without the spaces.
            Assert.Equal(UserAuthResult.Successful, Config.CurrentUser.Authorization(" player ", "secret"));

            Assert.Equal(UserDataResult.Successful, Config.CurrentUser.LoadUserData());
            Assert.Equal("player", Config.CurrentUser.Login);
            Assert.Equal("u", Config.CurrentUser.UserStatus);
            Assert.Equal(1, Config.CurrentUser.UID);
            Assert.Equal("5d7c1f0e9a2b4c3d8e6f0a1b2c3d4e5f", Config.CurrentUser.UUID);
            // The avatar URL must point at the test server.
            Assert.StartsWith(Server.Address, new System.Uri(Config.CurrentUser.Avatar32).AbsoluteUri);
        }

        [Fact]
        public void SavedSessionLogsInWhileItIsLive()
        {
            StartServer();
            LogIn();
            Config.Manager.SaveSession(Config.CurrentUser.Session);
            Config.Manager.SaveUserLogin(Config.CurrentUser.Login);
            // Fresh ConfigManager instances read back what was saved, so the session outlives the
            // User that made it.
            Assert.Equal("player", new ConfigManager().GetUserLogin());
            User autologin = new User();
            Assert.Equal(UserDataResult.Successful, autologin.LoadUserData(new ConfigManager().GetSession()));
            Assert.True(autologin.Authorized);
            Assert.Equal("player", autologin.Login);
            // A session the server does not know yields IncorrectSessid.
            Assert.Equal(UserDataResult.IncorrectSessid, new User().LoadUserData("stale"));
        }

        [Fact]
        public void LogoutEndsTheSessionOnTheServer()
        {
            StartServer();
            LogIn();
            string session = Config.CurrentUser.Session;

            Config.CurrentUser.Logout();

            Assert.False(Config.CurrentUser.Authorized);
            // Logout must end the session on the server as well as locally: the old id is rejected
            // afterwards.
            Assert.Equal(UserDataResult.IncorrectSessid, new User().LoadUserData(session));
        }
    }
}
