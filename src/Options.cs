/*
 * Declares the command-line options that CommandLineParser fills in. Program reads them to choose
 * a mode: lease commands, context or entitlement display, or, with none of those set, serving the
 * named pipe.
 */
namespace Unity.Licensing.Client
{
    using System;
    using System.Collections.Generic;
    using CommandLine;

    class Options
    {
        /// <summary>
        /// Backing field that lets the default pipe name be computed on first read and then reused.
        /// </summary>
        private string m_NamedPipe;

        [Option("showContext", Default = false, HelpText = "Display all context values used to describe the identity of the current user (and exit).")]
        public bool ShowContext { get; set; }

        [Option("showEntitlements", Default = false, HelpText = "List all entitlements granted to the current user (and exit).")]
        public bool ShowEntitlements { get; set; }

        [Option("showAllEntitlements", Default = false, HelpText = "List all entitlements known on this machine, regardless of whether they are granted to the current user (and exit).")]
        public bool ShowAllEntitlements { get; set; }

        /// <summary>
        /// Takes license file paths. When the sequence is empty, Program uses the default license
        /// locations.
        /// </summary>
        [Option("license")]
        public IEnumerable<string> LicenseFiles { get; set; }

        [Option("syncEntitlements", Default = false, HelpText = "Perform entitlement replication from server (and exit).")]
        public bool SyncEntitlements { get; set; }

        [Option("namedPipe", HelpText = "Listen for entitlement requests on the given named pipe")]
        public string NamedPipe
        {
            // Without the option, the name is built once from the current user name and cached.
            // For example, user "builder" gets "Unity-LicenseClient-builder".
            get => m_NamedPipe ?? ( m_NamedPipe = $"Unity-LicenseClient-{System.Environment.UserName}" );
            set => m_NamedPipe = value;
        }

        [Option("environment", HelpText = "Set environment used as a url suffix for remote calls")]
        public string Environment { get; set; }

        [Option("acquire-floating", Default = false, HelpText = "Acquire floating license lease")]
        public bool AcquireLicense { get; set; }

        [Option("renew-floating", Default = null, HelpText = "Renew floating license lease with the given token")]
        public string RenewLease { get; set; }

        [Option("return-floating", Default = null, HelpText = "Return floating license lease with the given token")]
        public string ReturnLease { get; set; }

        /// <summary>
        /// True when any lease option is set. In that case Program runs only the lease commands and
        /// ignores the display and pipe options.
        /// </summary>
        public bool ExecuteLicensingCommand => AcquireLicense || RenewLease != null || ReturnLease != null;
    }
}
