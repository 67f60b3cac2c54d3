/*
 * Holds the context an operation runs in as plain data. A BusinessTransaction takes its name and
 * the application, session and process records in its constructor and exposes them read-only.
 * ApplicationInfo, SessionInfo and ProcessInfo are mutable property bags, and ProcessInfo has no
 * members.
 */
using System;
using Fenlalio.CommonLibrary.Common;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// The context an operation runs in: who runs it, from which application and under which name.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
            Name = name;
            ApplicationInfo = applicationInfo;
            SessionInfo = sessionInfo;
            ProcessInfo = processInfo;
        }

        public string Name { get; }
        public ApplicationInfo ApplicationInfo { get; }
        public SessionInfo SessionInfo { get; }
        public ProcessInfo ProcessInfo { get; }

        /// <summary>
        /// Releases nothing, so disposing an instance or wrapping it in using only marks its scope.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public enum ApplicationNamesEnum
    {
        /// <summary>
        /// As the only member it is also the enum's default value, 0.
        /// </summary>
        PrintService
    }

    public class ApplicationInfo
    {
        public DateTime ClientApplicationDateTime { get; set; }
        public ApplicationNamesEnum ClientApplicationName { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string LanguageCode { get; set; }
        public string CultureCode { get; set; }
    }

    public class ProcessInfo
    {
    }
}
