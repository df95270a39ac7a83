// Stand-in for the maker's SDK resource locations (Foundation.Common.Resources).
using System;
using System.Configuration;
using System.IO;

namespace Foundation.Common
{
    public static class Resources
    {
        /// <summary>The logs folder: the appSettings "LogsPath" if set, else "logs" beside the program.</summary>
        public static string LogsPath
            => ConfigurationManager.AppSettings["LogsPath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
    }
}
