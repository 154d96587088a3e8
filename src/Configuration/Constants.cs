/*
 * Both fields refer to one Assembly object, the one that contains Constants.
 */
using System.Reflection;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    ///   The static constant values used by licensing service.
    /// </summary>
    public static class Constants
    {
        public static readonly Assembly LoggingRepository = Assembly.GetAssembly(typeof(Constants));
        public static readonly Assembly AuditsLoggingRepository = LoggingRepository;
    }
}
