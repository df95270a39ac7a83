// Stand-in for the maker's SDK device hash (Foundation.Common.Security): a stable hash of this machine.
using System;
using System.Security.Cryptography;
using System.Text;
using Foundation.Common.Data;

namespace Foundation.Common.Security
{
    public static class UserHash
    {
        public static IValueProvider<string> Provider { get; } = ValueProvider.Create(Compute());

        private static string Compute()
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserDomainName));
                return BitConverter.ToString(bytes, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
