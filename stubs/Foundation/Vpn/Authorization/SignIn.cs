// Stand-in for the maker's sign-in service (Foundation.Vpn.Authorization), which cannot be had here: it knows only
// the accounts a test or a try added through AddAccount; any other account fails.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Foundation.Vpn.Authorization
{
    public interface ISignInBackend
    {
        /// <summary>Checks the credentials; fails with UnauthorizedAccessException for an unknown account or password.</summary>
        Task SignIn(string userName, string password);
    }

    public sealed class SignInBackend : ISignInBackend
    {
        public static SignInBackend Instance { get; } = new SignInBackend();

        private readonly ConcurrentDictionary<string, string> _accounts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void AddAccount(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName)) throw new ArgumentNullException(nameof(userName));
            _accounts[userName] = password ?? string.Empty;
        }

        public Task SignIn(string userName, string password)
        {
            if (userName == null || !_accounts.TryGetValue(userName, out var known) || known != (password ?? string.Empty))
                return Task.FromException(new UnauthorizedAccessException("Unknown account or wrong password."));
            return Task.CompletedTask;
        }
    }
}
