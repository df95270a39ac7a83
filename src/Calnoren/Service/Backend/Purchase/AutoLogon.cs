namespace Calnoren.Service.Backend.Purchase
{
    public static class AutoLogon
    {
        /// <summary>Value of the management channel's container: the user name that asks for one automatic sign-in.</summary>
        public const string RegistryKey = "AutoLogon";
    }
}
