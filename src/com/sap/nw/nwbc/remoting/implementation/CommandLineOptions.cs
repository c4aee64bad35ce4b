/*
 * Parses the process command line once into a single shared instance, and the static properties
 * read that instance's fields. Each argument is lowercased only to match it against fixed prefixes
 * or exact flags, while each value is cut from the original argument, so its case is kept. An
 * argument starting with 'sap-nwbc:' is parsed into a SapNwbcUrl, whose user, password, URL,
 * connection type and debugging port are used wherever the matching command-line option is absent.
 * A '/shortcut=' argument takes all following arguments with it and ends parsing. ConnectionType
 * supplies a fixed set of named connection type instances.
 */
using System;
using System.Collections.Generic;
using System.Security;

using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// Command-line options for NWBC remoting.
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// Every prefix is lowercase because matching is done on the lowercased argument; constants
        /// ending in '=' carry a value, and the others are flags that must match exactly.
        /// </summary>
        private const string USER_ARG = "/user=";
        private const string PASSWORD_ARG = "/password=";
        private const string URL_ARG = "/url=";
        private const string CLIENT_ARG = "/client=";
        private const string LANGUAGE_ARG = "/language=";
        private const string TYPE_ARG = "/type=";
        internal const string TRACE_ARG = "/trace=";
        internal const string OPTIONALTRACE_ARG = "/optionaltrace=";
        private const string AUTOMATION_ARG = "/automation=";
        private const string TEST_ARG = "/unittest";
        private const string CONNECTIONNAME_ARG = "/connectionname=";
        private const string CONNECTIONID_ARG = "/connectionid=";
        private const string SNC_SSO_MODE = "/sncssomode=";
        private const string SAPSHORTCUT_ARG = "/shortcut=";
        internal const string SYSTEMSELECTOR_OPTION = "/restartsystemselector";
        private const string BROWSERCONTROL_ARG = "/browsercontrol=";
        private const string OUTOFPROCESS_ARG = "/outofprocess=";
        private const string RDP_ARG = "/remotedebuggingport=";
        internal const string SYNC_TRACE_ARG = "/synctrace";
        /// <summary>
        /// Matched as a prefix, but the whole argument, not just the remainder, is handed to
        /// SapNwbcUrl.
        /// </summary>
        private const string SAPNWBC_ARG = "sap-nwbc:";
        internal const string ATTACH_OPTION = "/attach";

        /// <summary>
        /// Query parameter that Url appends to a login URL taken from the 'sap-nwbc:' URL.
        /// </summary>
        internal const string OPEN_APP = "nwbc_openapp";

        /// <summary>
        /// Created during type initialization, so the command line is parsed on first use of any
        /// static member, and every static property reads this one instance.
        /// </summary>
        internal static readonly CommandLineOptions INSTANCE = new CommandLineOptions();

        private string _user;
        private SecureString _password;
        private string _url;
        private string _client;
        private string _language;
        private string _type;
        private string _trace;
        private string _optionalTrace;
        private string _automation;
        private bool _attachDebuggerRequested;
        private bool _test;
        private string _connectionName;
        private string _connectionID;
        private string _sapshortcut;
        private string _sncssoMode;
        private string _ssoParameter;
        private bool _restartSystemSelector;
        private string _browserControl;
        private bool _outOfProcess;
        private string _remotedebuggingport;
        private bool _syncTrace;

        /// <summary>
        /// Starts as an empty SapNwbcUrl so the fallback getters can read it without null checks
        /// when no 'sap-nwbc:' argument was given; the public SapNwbcUrl getter turns this empty
        /// case into null.
        /// </summary>
        private SapNwbcUrl _sapNwbcUrl = new SapNwbcUrl();

        private CommandLineOptions()
        {
            // The array's first element is the program path, which normally matches no option.
            string[] args = Environment.GetCommandLineArgs();
            using (new Footprint(null, "args=", args))
            {
                Init(args);
            }
        }

        /// <summary>
        /// Every argument is tested against every option, so when an option repeats, the last
        /// occurrence wins. Fields are not reset, so calling this again with other arguments only
        /// overwrites the options those arguments carry.
        /// </summary>
        internal void Init(string[] args)
        {
            foreach (string arg in args)
            {
                try
                {
                    // Used for the 'sap-nwbc:' prefix test and the exact flag comparisons below;
                    // the ParseArgument overloads lowercase the argument again themselves.
                    string lowercaseArg = arg.ToLowerInvariant();
                    if (lowercaseArg.StartsWith(SAPNWBC_ARG))
                    {
                        _sapNwbcUrl = new SapNwbcUrl(arg);
                    }
                    ParseArgument(arg, USER_ARG, ref _user);
                    ParseArgument(arg, PASSWORD_ARG, ref _password);
                    ParseArgument(arg, URL_ARG, ref _url);
                    ParseArgument(arg, CLIENT_ARG, ref _client);
                    ParseArgument(arg, LANGUAGE_ARG, ref _language);
                    ParseArgument(arg, TYPE_ARG, ref _type);
                    ParseArgument(arg, TRACE_ARG, ref _trace);
                    ParseArgument(arg, OPTIONALTRACE_ARG, ref _optionalTrace);
                    ParseArgument(arg, AUTOMATION_ARG, ref _automation);
                    ParseArgument(arg, BROWSERCONTROL_ARG, ref _browserControl);
                    ParseArgument(arg, OUTOFPROCESS_ARG, ref _outOfProcess);
                    ParseArgument(arg, RDP_ARG, ref _remotedebuggingport);
                    // Refreshed after each argument so Log holds the password parsed so far, with
                    // '/password=' taking priority over the 'sap-nwbc:' URL.
                    Log.CmdLinePassword = _password ?? _sapNwbcUrl.Password;
                    Log.CmdLineProxyPassword = _sapNwbcUrl.ProxyPassword;
                    // Decoding happens only when the name IsSet; for example,
                    // '/connectionname=My%20System' becomes 'My System'.
                    if (ParseArgument(arg, CONNECTIONNAME_ARG, ref _connectionName))
                    {
                        if (_connectionName.IsSet())
                        {
                            _connectionName = ConvertUtils.UrlDecode(_connectionName);
                        }
                    }
                    ParseArgument(arg, CONNECTIONID_ARG, ref _connectionID);

                    // A non-empty shortcut value makes ParseShortcut rebuild it from this argument
                    // and all the ones after it. It then returns true, because this argument is
                    // always in args, so the loop ends and later arguments are never parsed as
                    // options. An empty '/shortcut=' lets parsing continue.
                    if (ParseArgument(arg, SAPSHORTCUT_ARG, ref _sapshortcut) && _sapshortcut.IsSet())
                        if (ParseShortcut(args, arg, SAPSHORTCUT_ARG, ref _sapshortcut))
                            break;

                    ParseArgument(arg, SNC_SSO_MODE, ref _sncssoMode);
                    // Flags need an exact match after lowercasing, so '/UnitTest' sets its flag
                    // but '/unittest=1' does not.
                    if (lowercaseArg == SYSTEMSELECTOR_OPTION)
                    {
                        _restartSystemSelector = true;
                    }
                    if (lowercaseArg == ATTACH_OPTION)
                    {
                        _attachDebuggerRequested = true;
                    }
                    if (lowercaseArg == TEST_ARG)
                    {
                        _test = true;
                    }
                    if (lowercaseArg == SYNC_TRACE_ARG)
                    {
                        _syncTrace = true;
                    }
                }
                catch (Exception e) // Be fault tolerate
                {
                    // Only this argument is lost; the loop goes on with the next one.
                    Log.LogException(e, "Failed to parse command-line argument: " + arg);
                }
            }
        }

        /// <summary>
        /// Walks the full array: on reaching the argument equal to arg, it resets sapshortcut to
        /// that argument's value, then appends each later argument after a space. For example,
        /// '/shortcut=-command=SU01', '-title=My', 'Title' gives '-command=SU01 -title=My Title'.
        /// If the same argument appears twice, the value restarts at the second one. Returns
        /// whether the argument was found.
        /// </summary>
        private bool ParseShortcut(string[] args, string arg, string sapshortcutArg, ref string sapshortcut)
        {
            bool isSapShortcutArg = false;
            foreach (string currentArg in args)
            {
                if (isSapShortcutArg)
                {
                    sapshortcut = sapshortcut + " " + currentArg;
                }
                if (currentArg == arg && currentArg.ToLowerInvariant().StartsWith(sapshortcutArg))
                {
                    sapshortcut = arg.Substring(sapshortcutArg.Length);
                    isSapShortcutArg = true;
                }
            }
            return isSapShortcutArg;
        }

        /// <summary>
        /// The prefix match ignores the argument's case, and the value is the rest of the original
        /// argument, which may be empty; for example, '/Client=100' gives '100'. The value is also
        /// written to the verbose log.
        /// </summary>
        private static bool ParseArgument(string arg, string identifier, ref string value)
        {
            if (arg.ToLowerInvariant().StartsWith(identifier))
            {
                value = arg.Substring(identifier.Length);
                Log.Verbose("CommandLine: arg = " + arg + "; identifier = " + identifier + "; value = " + value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the same way as the string overload, but stores the value as a SecureString and
        /// logs '***' in its place.
        /// </summary>
        private static bool ParseArgument(string arg, string identifier, ref SecureString value)
        {
            if (arg.ToLowerInvariant().StartsWith(identifier))
            {
                value = arg.Substring(identifier.Length).AsSecureString();
                Log.Verbose("CommandLine: identifier = " + identifier + "; value = ***");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The value is true only when the rest of the argument equals 'true' ignoring case, so
        /// '/outofprocess=TRUE' gives true, while '=1', '=yes' or an empty value give false.
        /// </summary>
        private static bool ParseArgument(string arg, string identifier, ref bool value)
        {
            if (arg.ToLowerInvariant().StartsWith(identifier))
            {
                value = arg.Substring(identifier.Length).ToLowerInvariant().Equals(Boolean.TrueString.ToLowerInvariant());
                Log.Verbose("CommandLine: arg = " + arg + "; identifier = " + identifier + "; value = " + value.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tells whether debugger attachment is requested, i.e. command-line option "/attach" is set.
        /// </summary>
        public static bool IsAttachDebuggerRequested
        {
            get
            {
                return INSTANCE._attachDebuggerRequested;
            }
        }

        /// <summary>
        /// Tells whether system selector restart is requested, i.e. command-line option "/restartsystemselector" is set.
        /// </summary>
        public static bool IsSystemSelectorRestartRequested
        {
            get
            {
                return INSTANCE._restartSystemSelector;
            }
        }

        /// <summary>
        /// Tells whether startup is in unit test mode, i.e. command-line option "/unittest" is set.
        /// </summary>
        public static bool IsUnitTest
        {
            get
            {
                return INSTANCE._test;
            }
        }

        /// <summary>
        /// Browser control configuration, i.e. value of command-line option 'browsercontrol'.
        /// </summary>
        public static string BrowserControl
        {
            get
            {
                return INSTANCE._browserControl;
            }
        }

        /// <summary>
        /// In-process/out-of-process mode configuration, i.e. value of command-line option 'outofprocess'.
        /// </summary>
        public static bool OutOfProcess
        {
            get
            {
                return INSTANCE._outOfProcess;
            }
        }

        /// <summary>
        /// Tells whether synchronous trace is requested, i.e. command-line option "/synctrace" is set.
        /// </summary>
        public static bool IsSyncronousTraceEnabled
        {
            get
            {
                return INSTANCE._syncTrace;
            }
        }

        /// <summary>
        /// Value of command-line option 'automation'.
        /// </summary>
        public static string Automation
        {
            get
            {
                return INSTANCE._automation;
            }
        }

        /// <summary>
        /// User to automatically login with.
        /// </summary>
        internal static string User
        {
            get
            {
                // Only null falls back to the 'sap-nwbc:' URL; an empty '/user=' yields an empty
                // string, not the URL's user.
                string user = INSTANCE._user;
                if (user == null)
                {
                    user = INSTANCE._sapNwbcUrl.User;
                }
                return user;
            }
        }

        /// <summary>
        /// SSO parameter taken from the 'sap-nwbc:' URL.
        /// </summary>
        internal static string SsoParameter
        {
            get
            {
                // Returns _ssoParameter when it is non-null, otherwise the value parsed from the
                // 'sap-nwbc:' URL.
                return INSTANCE._ssoParameter ?? INSTANCE._sapNwbcUrl.SsoParameter;
            }
        }

        /// <summary>
        /// Password to automatically login with.
        /// </summary>
        internal static SecureString Password
        {
            get
            {
                // As with User, a '/password=' with an empty value still wins over the URL's
                // password, because only null falls back.
                return INSTANCE._password ?? INSTANCE._sapNwbcUrl.Password;
            }
        }

        /// <summary>
        /// Whether a password or proxy password was set on the command-line or is part of 'sap-nwbc:' URL.
        /// </summary>
        public static bool IsPasswordSet
        {
            get
            {
                // True when either the login password or the proxy password from the 'sap-nwbc:'
                // URL IsSet.
                return Password.IsSet() || INSTANCE._sapNwbcUrl.ProxyPassword.IsSet();
            }
        }

        /// <summary>
        /// URL to navigate to.
        /// </summary>
        internal static string Url
        {
            get
            {
                string url = INSTANCE._url;
                // The login URL from the 'sap-nwbc:' URL is used only when '/url=' was absent and
                // that URL marks its login URL as possibly a navigation URL. The nwbc_openapp
                // parameter is then added with '&' if a query already exists, else with '?'; for
                // example, 'x?a=1' becomes 'x?a=1&nwbc_openapp' and 'x' becomes 'x?nwbc_openapp'.
                if (url == null && INSTANCE._sapNwbcUrl.LoginUrlIsMaybeNavigationUrl)
                {
                    url = INSTANCE._sapNwbcUrl.LoginUrl;
                    if (url.IsSet())
                    {
                        url += url.Contains("?") ? "&" + CommandLineOptions.OPEN_APP : "?" + CommandLineOptions.OPEN_APP;
                    }
                }
                return url;
            }
        }

        /// <summary>
        /// Connection type to use (portal, ABAP, or Fiori)
        /// </summary>
        internal static ConnectionType ConfigConnectionType
        {
            get
            {
                // Matching ignores case: 'R3' and 'abap' map to Abap, 'portal' and 'portal_suite'
                // to Portal, and 'fiori' to Fiori. A missing or unrecognized '/type=' falls back
                // to the 'sap-nwbc:' URL's connection type, so this getter returns the
                // Without_Login types only by way of the URL.
                string type = INSTANCE._type;
                if (type != null)
                {
                    type = type.ToLowerInvariant();
                    if (type == "r3" || type == "abap")
                    {
                        return ConnectionType.Abap;
                    }
                    if (type == "portal" || type == "portal_suite")
                    {
                        return ConnectionType.Portal;
                    }
                    if (type == "fiori")
                    {
                        return ConnectionType.Fiori;
                    }
                }

                return INSTANCE._sapNwbcUrl.ConnectionType;
            }
        }

        /// <summary>
        /// SAP client
        /// </summary>
        internal static string Client
        {
            get
            {
                return INSTANCE._client;
            }
        }

        /// <summary>
        /// SAP language
        /// </summary>
        internal static string Language
        {
            get
            {
                return INSTANCE._language;
            }
        }

        /// <summary>
        /// Connection type
        /// </summary>
        internal static string Type
        {
            get
            {
                // The raw '/type=' text, neither lowercased nor mapped as in ConfigConnectionType.
                return INSTANCE._type;
            }
        }

        /// <summary>
        /// Trace mode
        /// </summary>
        internal static string Trace
        {
            get
            {
                return INSTANCE._trace;
            }
        }

        /// <summary>
        /// Optional trace mode
        /// </summary>
        internal static string OptionalTrace
        {
            get
            {
                return INSTANCE._optionalTrace;
            }
        }

        /// <summary>
        /// SAP GUI connection name
        /// </summary>
        internal static string ConnectionName
        {
            get
            {
                // Already URL-decoded by Init when it was non-empty.
                return INSTANCE._connectionName;
            }
        }


        /// <summary>
        /// SAP GUI connection ID
        /// </summary>
        internal static string ConnectionID
        {
            get
            {
                return INSTANCE._connectionID;
            }
        }

        /// <summary>
        /// SNC SSO mode
        /// </summary>
        internal static string SncSsoMode
        {
            get
            {
                return INSTANCE._sncssoMode;
            }
        }

        /// <summary>
        /// SAP transaction shortcut
        /// </summary>
        internal static string SapShortcut
        {
            get
            {
                // Holds the '/shortcut=' value joined with every argument that follows it.
                return INSTANCE._sapshortcut;
            }
        }

        /// <summary>
        /// Determines whenever system selector has to be open
        /// </summary>
        internal static bool RestartSystemSelector
        {
            get
            {
                // Reads the same field as IsSystemSelectorRestartRequested.
                return INSTANCE._restartSystemSelector;
            }
        }

        /// <summary>
        /// The 'sap-nwbc:' URL, or null if none was given.
        /// </summary>
        public static SapNwbcUrl SapNwbcUrl
        {
            get
            {
                // Null whenever the stored URL's CompleteUrl is not set, which includes the
                // default empty instance.
                SapNwbcUrl sapNwbcUrl = INSTANCE._sapNwbcUrl;
                return sapNwbcUrl.CompleteUrl.IsSet() ? sapNwbcUrl : null;
            }
            set
            {
                // Replaces the URL used by all fallback getters; values parsed from the command
                // line are left in place and still take priority.
                INSTANCE._sapNwbcUrl = value;
            }
        }

        /// <summary>
        /// Remote debugging port from the command line or, if not given there, from the 'sap-nwbc:' URL
        /// </summary>
        public static string RemoteDebuggingPort
        {
            get
            {
                // When no '/remotedebuggingport=' value exists, a read copies the port from a
                // present 'sap-nwbc:' URL into the field, so later reads return that port even if
                // the URL is replaced.
                if (!INSTANCE._remotedebuggingport.IsSet() && INSTANCE._sapNwbcUrl.CompleteUrl.IsSet()
                    && INSTANCE._sapNwbcUrl.RemoteDebuggingPort.IsSet())
                {
                    INSTANCE._remotedebuggingport = INSTANCE._sapNwbcUrl.RemoteDebuggingPort;
                }
                return INSTANCE._remotedebuggingport;
            }
        }

        /// <summary>
        /// Returns a new list of ten prefixes on each call; the user, password, automation,
        /// optional trace, out-of-process and remote debugging port prefixes are not included.
        /// </summary>
        public static List<string> GetListOfConsoleArgs()
        {
            return new List<string>() { URL_ARG, CLIENT_ARG, LANGUAGE_ARG, TYPE_ARG, TRACE_ARG,
                CONNECTIONID_ARG, CONNECTIONNAME_ARG, SNC_SSO_MODE, SAPSHORTCUT_ARG, BROWSERCONTROL_ARG };
        }
    }

    /// <summary>
    /// The connection types available
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ConnectionType
    {
        /// <summary>
        /// The name as written in a 'sap-nwbc:' URL, also returned by ToString, so the casing
        /// varies by type, for example 'portal' but 'ABAP'.
        /// </summary>
        private string _sapNwbcName;

        /// <summary>
        /// Private, so code outside this class cannot create further types and uses the static
        /// fields below.
        /// </summary>
        private ConnectionType(string nameAsInSapNwbcUrl)
        {
            _sapNwbcName = nameAsInSapNwbcUrl;
        }

        /// <summary>
        /// Connection type name as appears in the SAP NWBC configuration
        /// </summary>
        public string NameAsInSapNwbcUrl
        {
            get
            {
                return _sapNwbcName;
            }
        }

        /// <summary>
        /// To String method override
        /// <see cref="Object.ToString"/>
        /// </summary>
        public override string ToString()
        {
            return _sapNwbcName;
        }

        /// <summary>
        /// Connection type: ABAP
        /// </summary>
        public static ConnectionType Abap = new ConnectionType("ABAP");

        /// <summary>
        /// Connection type: Portal Suite
        /// </summary>
        public static ConnectionType Portal = new ConnectionType("portal");

        /// <summary>
        /// Connection type: Fiori
        /// </summary>
        public static ConnectionType Fiori = new ConnectionType("FIORI");

        /// <summary>
        /// Connection type: ABAP web dialog
        /// </summary>
        public static ConnectionType Abap_Without_Login = new ConnectionType("ABAP_WITHOUT_LOGIN");

        /// <summary>
        /// Connection type: Portal Suite web dialog
        /// </summary>
        public static ConnectionType Portal_Without_Login = new ConnectionType("PORTAL_WITHOUT_LOGIN");

    }
}
