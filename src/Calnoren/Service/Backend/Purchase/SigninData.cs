/*
 * Immutable user name and password pair passed to sign-in; neither value is checked here.
 */
namespace Calnoren.Service.Backend.Purchase
{
    public sealed class SigninData
    {
        public SigninData(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }
}
