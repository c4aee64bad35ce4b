/*
 * Parses a sap-nwbc: link into connection, login, proxy and navigation settings, and can also
 * build such a link from startup data. The constructor checks the prefix and repairs broken http
 * prefixes. New_ParseUrl then splits off any connection options written before '@':
 * SeparateSso2Ticket and New_ParseConnectionOptions handle those, and New_ParseWrappedUrl handles
 * the rest. That second step splits out the login URL, canvas options, target path, intent and
 * query arguments. The User, Password, Language and AbapClient setters also write into the shared
 * URLParams map, and the canvas form of LoginUrl is rebuilt from that map. The static Render and
 * AppendQuery go the other way and produce link text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.remoting.implementation
{
  /// <summary>
  /// Helper class that manages sap-nwbc: URLs (e.g., received via dynamic link or designated at startup time)
  /// </summary>
  [Serializable]
  public class SapNwbcUrl
  {
    #region Constants
    /// <summary>
    /// The constructor requires this prefix at the very start, and New_ParseUrl strips exactly its
    /// length. Render writes it first.
    /// </summary>
    public const string NEW_PROTOCOL = "sap-nwbc:";

    /// <summary>
    /// These keys are compared exactly, case included, in ParseQueryArgs. The matching setters
    /// write them into URLParams, and MaskPasswordQueryArg looks for the password key without
    /// regard to case.
    /// </summary>
    private const string SAP_CLIENT_QUERY_ARG = "sap-client";
    private const string SAP_USER_QUERY_ARG = "sap-user";
    private const string SAP_PASSWORD_QUERY_ARG = "sap-password";
    private const string SAP_LANGUAGE_QUERY_ARG = "sap-language";
    #endregion Constants

    /// <summary>
    /// This map is shared by the query parser and several setters. Whatever it holds when a canvas
    /// link finishes parsing is appended to LoginUrl through UrlQuery.ToString.
    /// </summary>
    private UrlQuery _URLParams = new UrlQuery();

    private readonly string _url;
    private ConnectionType _connectionType;
    private string _loginUrl;
    private string _intent;
    private string _remoteDebuggingPort;
    private bool _loginUrlIsMaybeNavigationUrl;
    private string _relativeNavigatePath;
    private string _user;
    private SecureString _password;
    private string _ssoParameter;
    private string _reentranceTicket;
    private bool _openAppWindow;
    private string _abapClient;
    private string _r3Transaction;
    private WdaClientType _wdaClientType;
    private TargetType _targetType;
    private string _serverRelativePath;
    private bool _needsResolution;
    private string _proxyUser;
    private SecureString _proxyPassword;
    private string _proxyServer;
    private string _proxyPort;
    private string _proxySecureServer;
    private string _proxySecurePort;
    private bool _isOssConnection;
    private string _language;
    private string _guiservicehost;
    /// <summary>
    /// New_ParseConnectionOptions adds "=" to each of these keywords to get the segment prefix it
    /// matches. The oss flag is recognised only as "oss=true".
    /// </summary>
    private static string CONNECTION_OPTION = "connection";
    private static string SSO_OPTION = "ssoparameter";
    private static string PROXY_AUTH_OPTION = "proxy-authentication";
    private static string PROXY_OPTION = "proxy";
    private static string PROXY_SECURE_OPTION = "proxy-secure";
    private static string OSS_FLAG = "oss";
    private static string GUISERVICEHOST_OPTION = "guiservicehost";
    private static string REMOTE_DEBUGGING_PORT = "remotedebuggingport";


    /// <summary>
    /// SeparateSso2Ticket uses this list to find where the keyword options begin in a connection
    /// option string.
    /// </summary>
    private readonly List<string> AllOptions = new List<string>
    {
      CONNECTION_OPTION,
      SSO_OPTION,
      PROXY_AUTH_OPTION,
      PROXY_OPTION,
      PROXY_SECURE_OPTION,
      OSS_FLAG,
      GUISERVICEHOST_OPTION,
      REMOTE_DEBUGGING_PORT
    };

    /// <summary>
    /// Leaves every field at its default: _url is null and URLParams is empty. Values are expected
    /// to come later through the property setters.
    /// </summary>
    public SapNwbcUrl()
      : base()
    {
    }

    /// <summary>
    /// Creates a new instance of SapNwbcUrl that represents a sap-nwbc: URL. Can throw an exception in case the URL is not valid.
    /// </summary>
    /// <param name="url">the URL (with the syntax Sap NWBC URL syntax described in the header comment) </param>
    public SapNwbcUrl(string url) : this()
    {
      // The input is stored first, so CompleteUrl holds it even if parsing later throws and the
      // instance is still reachable.
      _url = url;
      if (url.StartsWith(NEW_PROTOCOL))
      {
        // solves issue after copy link from internet explorer
        url = FixHttpProtocol(url);
        // Abap is the default until a connection= option overrides it. It has to be set before
        // parsing, because the User setter uppercases names only while the type is Abap.
        ConnectionType = ConnectionType.Abap;
        New_ParseUrl(url);

        // if the url has been changed deep down below, change the complete url also
        if (_url != url)
        {
          // Only FixHttpProtocol can make url differ here, because New_ParseUrl receives the
          // string by value. The repaired text therefore becomes CompleteUrl.
          _url = url;
        }
        
      }
      else
      {
        // Any text without the exact sap-nwbc: prefix is rejected. A null url fails earlier, at
        // StartsWith, with a NullReferenceException.
        throw new ArgumentException("Unknown protocol: " + url);
      }
    }

    public override string ToString()
    {
      // Both URLs pass through MaskPasswordQueryArg, and the password field is shown only as
      // asterisks or as empty. That keeps credentials out of this text.
      return string.Format("Url: {0}, ConnectionType: {1}, LoginUrl: {2}, LoginUrlIsMaybeNavigationUrl: {3}, RelativeNavigatePath: {4}, User: {5}, Password: {6}, ReentranceTicket: {7}, OpenAppWindow: {8}, AbapClient: {9}",
        MaskPasswordQueryArg(_url), _connectionType, MaskPasswordQueryArg(_loginUrl), _loginUrlIsMaybeNavigationUrl, _relativeNavigatePath, _user,
        _password != null ? "********" : "", _reentranceTicket.SecureCookieString(), _openAppWindow, _abapClient);
    }

    public string CompleteUrl { get { return _url; } }

    /// <summary>
    /// Replaces every sap-password value, matched without regard to case, by "***". A value ends at
    /// '&amp;', at '#' or at the end of the string. For example, "h?sap-password=abc&amp;x=1"
    /// becomes "h?sap-password=***&amp;x=1". Unset input is returned unchanged.
    /// </summary>
    private static string MaskPasswordQueryArg(string url)
    {
      if (!url.IsSet()) return url;
      string marker = SAP_PASSWORD_QUERY_ARG + "=";
      int start = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
      while (start >= 0)
      {
        int valueStart = start + marker.Length;
        int valueEnd = url.IndexOfAny(new[] { '&', '#' }, valueStart);
        if (valueEnd < 0) valueEnd = url.Length;
        url = url.Substring(0, valueStart) + "***" + url.Substring(valueEnd);
        // The search resumes at valueStart, which now points at the inserted "***". The
        // replacement text itself therefore can never match again.
        start = url.IndexOf(marker, valueStart, StringComparison.OrdinalIgnoreCase);
      }
      return url;
    }

    /// <summary>
    /// Every proxy setter marks HasProxySettings true, even when it is given null. Nothing in this
    /// class resets that flag.
    /// </summary>
    public string ProxyUser {
      get { return _proxyUser; }
      set { Log.Verbose("ProxyUser=", value, " was:", _proxyUser); _proxyUser = value; HasProxySettings = true; }
    }

    public SecureString ProxyPassword {
      get { return _proxyPassword; }
      set { Log.Verbose("ProxyPassword=***"); _proxyPassword = value; HasProxySettings = true; }
    }

    public string ProxyServer {
      get { return _proxyServer; }
      set { Log.Verbose("ProxyServer=", value, " was:", _proxyServer); _proxyServer = value; HasProxySettings = true; }
    }

    public string ProxyPort {
      get { return _proxyPort; }
      set { Log.Verbose("ProxyPort=", value, " was:", _proxyPort); _proxyPort = value; HasProxySettings = true; }
    }

    public string ProxySecureServer {
      get { return _proxySecureServer; }
      set { Log.Verbose("ProxySecureServer=", value, " was:", _proxySecureServer); _proxySecureServer = value; HasProxySettings = true; }
    }

    public string ProxySecurePort {
      get { return _proxySecurePort; }
      set { Log.Verbose("ProxySecurePort=", value, " was:", _proxySecurePort); _proxySecurePort = value; HasProxySettings = true; }
    }

    /// <summary>
    /// Only the proxy setters write this flag, so it means some proxy property was assigned, not
    /// that any proxy value is usable.
    /// </summary>
    public bool HasProxySettings { get; private set;  }

    public bool IsOssConnection {
      get { return _isOssConnection; }
      set { Log.Verbose("IsOssConnection=", value, " was:", _isOssConnection); _isOssConnection = value; }
    }

    /// <summary>
    /// There is no setter. New_ParseConnectionOptions writes the backing field directly, already
    /// lowercased.
    /// </summary>
    public string GuiServiceHost {
      get { return _guiservicehost; }
    }

    /// <remarks>Immediate target value: Abap</remarks>
    public ConnectionType ConnectionType {
      get { return _connectionType; }
      set { Log.Verbose("ConnectionType=", value, " was:", _connectionType); _connectionType = value; }
    }

    /// <remarks>Immediate target value: <host>:<port></remarks>
    public string LoginUrl {
      get { return _loginUrl; }
      set { Log.Verbose("LoginUrl=", MaskPasswordQueryArg(value), " was:", MaskPasswordQueryArg(_loginUrl)); _loginUrl = value; }
    }
    public string Intent {
      get { return _intent; }
      set { Log.Verbose("Intent=", value, " was:", _intent); _intent = value; }
    }
    public string RemoteDebuggingPort {
      get { return _remoteDebuggingPort; }
      set { Log.Verbose("RemoteDebuggingPort=", value); _remoteDebuggingPort = value; }
    }

    public bool LoginUrlIsMaybeNavigationUrl {
      get { return _loginUrlIsMaybeNavigationUrl; }
      set { Log.Verbose("LoginUrlIsMaybeNavigationUrl=", value, " was:", _loginUrlIsMaybeNavigationUrl); _loginUrlIsMaybeNavigationUrl = value; }
    }
    public string RelativeNavigatePath {
      get { return _relativeNavigatePath; }
      set { Log.Verbose("RelativeNavigatePath=", value, " was:", _relativeNavigatePath); _relativeNavigatePath = value;  }
    }
    /// <summary>
    /// The result depends on ConnectionType at the moment of assignment. For that reason
    /// New_ParseConnectionOptions assigns the user a second time after all of its options have been
    /// read.
    /// </summary>
    public string User {
      get { return _user; }
      set {
        if (ConnectionType == ConnectionType.Abap) {
          Log.Verbose("User=", value, " was:", _user, " (enforced uppercase due to ABAP connection)");
          if(value.IsSet()) value = value.ToUpperInvariant();
        } else {
          Log.Verbose("User=", value, " was:", _user);
        }
        _user = value;
        // The key is written even when the value is null. UrlQuery.ToString then renders it as a
        // bare "sap-user" with no '='.
        URLParams[SAP_USER_QUERY_ARG] = value;
      }
    }
    /// <summary>
    /// Unlike the other setters, this one writes no log entry.
    /// </summary>
    public string SsoParameter
    {
      get { return _ssoParameter; }
      set { _ssoParameter = value; }
    }
    public SecureString Password {
      get { return _password; }
      set {
        Log.Verbose("Password=***");
        _password = value;
        // A plain-text copy goes into URLParams. During parsing the connection options are read
        // before the wrapped URL, so a password given there ends up in the canvas LoginUrl as
        // sap-password.
        URLParams[SAP_PASSWORD_QUERY_ARG] = value.AsString();
        }
    }
    public string ReentranceTicket {
      get { return _reentranceTicket; }
      set { Log.Verbose("ReentranceTicket=" + value.SecureCookieString()); _reentranceTicket = value; }
    }
    public bool OpenAppWindow {
      get { return _openAppWindow; }
      set { Log.Verbose("OpenAppWindow=", value, " was:", _openAppWindow); _openAppWindow = value; }
    }
    public string Language {
      get { return _language; }
      // Mirrors the value into URLParams as sap-language, which puts it into a rebuilt LoginUrl.
      set { Log.Verbose("Language=", value, " was:", _language); _language = value; URLParams[SAP_LANGUAGE_QUERY_ARG] = value; }
    }
    public string AbapClient {
      get { return _abapClient; }
      // A client= canvas option reaches this setter lowercased, and it then appears in LoginUrl as
      // sap-client.
      set { Log.Verbose("AbapClient=", value, " was:", _abapClient); _abapClient = value; URLParams[SAP_CLIENT_QUERY_ARG] = value; }
    }
    public string R3Transaction {
      get { return _r3Transaction; }
      set { Log.Verbose("R3Transaction=", value, " was:", _r3Transaction); _r3Transaction = value; }
    }
    /// <summary>
    /// Replaces the whole map. A null value is allowed, which is why New_ParseWrappedUrl reads the
    /// map with ?. before rendering it.
    /// </summary>
    public UrlQuery URLParams {
      get { return _URLParams; }
      set { Log.Verbose("URLParams=", value, " was:", _URLParams); _URLParams = value; }
    }
    public WdaClientType WdaClientType {
      get { return _wdaClientType; }
      set { Log.Verbose("WdaClientType=", value, " was:", _wdaClientType); _wdaClientType = value; }
    }
    public TargetType TargetType {
      get { return _targetType; }
      set { Log.Verbose("TargetType=", value, " was:", _targetType); _targetType = value; }
    }
    public string ServerRelativePath {
      get { return _serverRelativePath; }
      set { Log.Verbose("ServerRelativePath=", value, " was:", _serverRelativePath); _serverRelativePath = value; }
    }
    public bool NeedsResolution {
      get { return _needsResolution; }
      set { Log.Verbose("NeedsResolution=", value, " was:", _needsResolution); _needsResolution = value; }
    }

    /// <summary>
    /// In case the url contains a browser-like 'http://' prefix in a broken form, it is repaired.
    /// </summary>
    /// <param name="sapnwbcUrl"></param>
    /// <returns></returns>
    private string FixHttpProtocol(string sapnwbcUrl)
    {
      const string http = "http://";
      const string https = "https://";

      if (sapnwbcUrl.IndexOf(http, StringComparison.OrdinalIgnoreCase) == -1 &&
          sapnwbcUrl.IndexOf(https, StringComparison.OrdinalIgnoreCase) == -1)
      {
        // search for 'http:/' and 'http//' too
        sapnwbcUrl = FixSpecificProtocol(sapnwbcUrl, "http:/", http);
        sapnwbcUrl = FixSpecificProtocol(sapnwbcUrl, "https:/", https);
        sapnwbcUrl = FixSpecificProtocol(sapnwbcUrl, "http//", http);
        sapnwbcUrl = FixSpecificProtocol(sapnwbcUrl, "https//", https);
      }
      
      return sapnwbcUrl;
    }

    /// <summary>
    /// Replaces every occurrence, ignoring case. After each replacement the search resumes past the
    /// inserted correct text, so the new "//" is never matched again as part of the broken form.
    /// </summary>
    private string FixSpecificProtocol(string url, string incorrectProtocol, string correctProtocol)
    {
      for (int index = url.IndexOf(incorrectProtocol, StringComparison.OrdinalIgnoreCase);
         index != -1;
         index = url.IndexOf(incorrectProtocol, index + correctProtocol.Length, StringComparison.OrdinalIgnoreCase))
      {
        url = url.Substring(0, index) + correctProtocol + url.Substring(index + incorrectProtocol.Length);
      }
      return url;
    }

    /// <summary>
    /// Handles URLs like: sap-nwbc://<host>[:<port>[/<server-relative-path>]]/~canvas/<target-t
    /// yp>/<target-path>
    /// </summary>
    /// <param name="url">URL to parse (with sap-nwbc: protocol)</param>
    private void New_ParseUrl(string url) {
      string shortened = url.Substring(NEW_PROTOCOL.Length);
      // would be an illegal URL, but just to be sure:
      shortened = shortened.TrimStart('/');

      // Check if connection options have been submitted (username:password@url_rest)
      int posSlashSlash = shortened.IndexOf(":/");
      // The ":/" of the inner URL marks where the wrapped URL starts. Without it, the options
      // cannot be told apart from the target, so parsing stops here.
      if(posSlashSlash < 0) {
        Log.Error("Missing protocol separator :// in URL: " + url);
        throw new ArgumentException("Missing protocol separator :// in URL: " + url);
      }
      // connection options are always before the protocol separator
      int posConnectionOptionsEnd = shortened.IndexOf("@");
      if(posConnectionOptionsEnd >= 0 && posConnectionOptionsEnd < posSlashSlash) {
        string connectionOptions = shortened.Substring(0, posConnectionOptionsEnd);
        New_ParseConnectionOptions(connectionOptions);
        // and now what comes after the options
        shortened = shortened.Substring(posConnectionOptionsEnd + 1);
      }

      // wrapped URL = the part after the connection options (with pwd, user etc. if given)
      New_ParseWrappedUrl(shortened);
    }

    private void New_ParseWrappedUrl(string wrappedUrl)
    {
      using (new Footprint())
      {
        const string CANVAS_DELIMITER = "/~canvas";
        int posCanvas = wrappedUrl.ToLowerInvariant().IndexOf(CANVAS_DELIMITER);
        // no canvas specified => default mode
        if (posCanvas < 0)
        {
          // wrappedUrl is login URL (e.g. AS Java fiori)
          LoginUrl = wrappedUrl;
          // LoginUrl was assigned before this step, so in this mode it keeps its own query and
          // fragment. ParseIntent only trims the local copy.
          ParseIntent(ref wrappedUrl);
          ParseQueryArgs(wrappedUrl);

          return;
        }

        // extract login URL
        string loginUrl = wrappedUrl.Substring(0, posCanvas);
        _loginUrl = loginUrl;

        // extract canvas options
        int canvasOptionStart = posCanvas + CANVAS_DELIMITER.Length;
        int canvasOptionEnd = wrappedUrl.IndexOf( "/", canvasOptionStart);
        // A canvas marker must be followed by options and then a '/'. Text like
        // "/~canvas;window=app" with nothing after it is rejected.
        if( canvasOptionEnd < 0 ) {
          throw new ArgumentException("Canvas delimiter must be followed by canvas path: " + wrappedUrl);
        }
        // parse canvas options
        string canvasOptionString = wrappedUrl.Substring(canvasOptionStart, canvasOptionEnd - canvasOptionStart);
        // This runs before the query parse, so a client= option is already in URLParams as
        // sap-client. A sap-client query argument read afterwards overwrites it.
        New_ParseCanvasOptions(canvasOptionString);

        // extract path to navigate to within the canvas target
        RelativeNavigatePath = wrappedUrl.Substring(canvasOptionEnd);
        // parse target-path
        New_ParseRelativeNavigationPath(RelativeNavigatePath);

        // RelativeNavigatePath was taken from the untrimmed text, so it still contains the query
        // and the fragment.
        ParseIntent(ref wrappedUrl);
        ParseQueryArgs(wrappedUrl);

        // Rebuilds the login URL from the base plus every entry in URLParams, including values set
        // earlier through setters from the connection options.
        LoginUrl = loginUrl + URLParams?.ToString();
      }
    }

    /// <summary>
    /// The intent keeps its leading '#' and starts at the first '#'. Trimming through ref keeps the
    /// fragment out of the query parse; otherwise it would end up in the last argument's value.
    /// </summary>
    private void ParseIntent(ref string wrappedUrl)
    {
      if (wrappedUrl.Contains("#"))
      {
        int intentStart = wrappedUrl.IndexOf("#", StringComparison.InvariantCulture);
        Intent = wrappedUrl.Substring(intentStart);
        wrappedUrl = wrappedUrl.Substring(0, intentStart);
      }
    }

    /// <summary>
    /// Adds the query pairs to URLParams and then walks the whole map, including entries set
    /// earlier. The four known keys go straight into the fields. That skips the setters, so the
    /// user is not uppercased and the values are not logged or mirrored again. Values stay
    /// URL-escaped.
    /// </summary>
    private void ParseQueryArgs(string url)
    {
      URLParams.ParseUrlQuery(url);
      foreach (var queryArg in URLParams)
      {
        switch (queryArg.Key)
        {
          case SAP_CLIENT_QUERY_ARG:
            _abapClient = queryArg.Value;
            break;
          case SAP_USER_QUERY_ARG:
            _user = queryArg.Value;
            break;
          case SAP_PASSWORD_QUERY_ARG:
            _password = queryArg.Value.AsSecureString();
            break;
          case SAP_LANGUAGE_QUERY_ARG:
            _language = queryArg.Value;
            break;
        }
      }
    }

    /// <summary>
    /// Splits on '/' and drops empty parts, so at least a type and one sub-segment are needed. For
    /// example, "/transaction/SU01?x=1" gives ServerRelativePath "SU01?x=1" and R3Transaction
    /// "SU01".
    /// </summary>
    private void New_ParseRelativeNavigationPath(string relativeNavigatePath)
    {
      // split segments
      string[] segments = relativeNavigatePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      if (segments.Length < 2)
      {
        throw new ArgumentException("Path must contain target type and subpath:" + relativeNavigatePath);
      }
      // switch target type
      string targetTypeIdentifier = segments[0].ToLower();
      // set sub-path from position 1 onwards
      ServerRelativePath = String.Join("/", segments, 1, segments.Length - 1);
      // Any first segment that begins with "wda" selects WDA. Only ";client_type=auto" or
      // ";client_type=html" directly after it changes WdaClientType. Other suffixes leave the
      // client type as it was.
      if (targetTypeIdentifier.StartsWith("wda"))
      {
        TargetType = TargetType.WDA;

        string wdaClientTypeText = targetTypeIdentifier.Substring("wda".Length);
        string wdaClientType_key = ";client_type=";
        if (wdaClientTypeText.StartsWith(wdaClientType_key))
        {
          wdaClientTypeText = wdaClientTypeText.Substring(wdaClientType_key.Length);
          // These values are compared after lowercasing, so "HTML" is accepted as well.
          if (wdaClientTypeText == "auto")
          {
            WdaClientType = WdaClientType.Auto;
          }
          else if (wdaClientTypeText == "html")
          {
            WdaClientType = WdaClientType.Html;
          }
          else
          {
            throw new ArgumentException("Unknown client type specified:" + wdaClientTypeText);
          }
        }

        NeedsResolution = true;
      }
      else if (targetTypeIdentifier == "transaction")
      {
        TargetType = TargetType.Transaction;
        R3Transaction = segments[1];
        // A query is cut from the transaction only when it is the last segment, because only then
        // does segments[1] carry the query text. With more segments, segments[1] is taken as it
        // is.
        if (segments.Length <= 2)
        {
          // remove query parameters of r3 transaction
          int queryStart = R3Transaction.IndexOf('?');
          if (queryStart >= 0)
          {
            R3Transaction = R3Transaction.Substring(0, queryStart);
          }
        }

        NeedsResolution = true;
      }
      else if (targetTypeIdentifier == "url")
      {
        // URL targets do not set NeedsResolution, so the flag keeps whatever value it had before.
        TargetType = TargetType.URL;
      }
      else if (targetTypeIdentifier == "roleentry")
      {
        TargetType = TargetType.RoleEntry;

        NeedsResolution = true;
      }
      else if (targetTypeIdentifier == "obn")
      {
        TargetType = TargetType.OBN;

        NeedsResolution = true;
      }
      else if (targetTypeIdentifier == "applicationalias")
      {
        TargetType = TargetType.ApplicationAlias;

        NeedsResolution = true;
      }
      else
      {
        throw new ArgumentException("Unknown target type specified: " + targetTypeIdentifier);
      }
    }

    /// <summary>
    /// Options are separated by ';', and empty parts are skipped. A later option overrides an
    /// earlier one. Values are lowercased, including the client, and any unknown option or window
    /// mode throws.
    /// </summary>
    private void New_ParseCanvasOptions(string canvasOptionString)
    {
      string[] optionSegments = canvasOptionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string segment in optionSegments)
      {
        string segmentLowered = segment.ToLowerInvariant();
        if (segmentLowered.StartsWith("window="))
        {
          string windowValue = segmentLowered.Substring("window=".Length);
          switch (windowValue)
          {
            case "embedded":
            case "portal":
            case "main": OpenAppWindow = false; break;
            case "app": OpenAppWindow = true; break;
            default: throw new ArgumentException("Unknown window mode specified: " + segment);
          }
        }
        else if (segmentLowered.StartsWith("client="))
        {
          AbapClient = segmentLowered.Substring("client=".Length);
        }
        else
        {
          throw new ArgumentException("Unknown canvas option: " + segment);
        }
      }
    }

    /// <summary>
    /// Cuts a leading reentrance ticket off the connection options. For example,
    /// "TICKET;connection=abap" gives the ticket "TICKET" and returns "connection=abap".
    /// "u:p;connection=abap" contains a ':', so it has no ticket and is returned whole. "TICKET"
    /// alone gives the ticket and also returns "TICKET".
    /// </summary>
    private string SeparateSso2Ticket(string connectionOptions, out string reentranceTicket)
    {
      reentranceTicket = "";

      if (!connectionOptions.IsSet())
      {
        return "";
      }

      // Finds the earliest position of any known option keyword that starts the string or follows a
      // ';' or "%3B", so a keyword inside a user name is not matched; -1 when none occurs. A result of
      // 0 means the string starts with an option, so there is no leading ticket part to split off.
      var firstIndexOfOption = AllOptions
        .Select(x => Regex.Match(connectionOptions, "(?<=^|;|%3B)" + x))
        .Where(x => x.Success).Select(x => x.Index)
        .OrderBy(x => x).DefaultIfEmpty(-1).First();

      // Any text before the first keyword, or the whole string when no keyword is found, is a
      // ticket candidate. It counts as a ticket only if it contains no ':', because a ':' marks
      // user:password.
      if (firstIndexOfOption != 0)
      {
        var ssoPart = firstIndexOfOption > 0 ? connectionOptions.Substring(0, firstIndexOfOption) : connectionOptions;
        if (!ssoPart.Contains(":"))
        {
          reentranceTicket = ssoPart;
          if (reentranceTicket.EndsWith(";"))
          {
            reentranceTicket = reentranceTicket.Substring(0, reentranceTicket.Length - 1);
          }
          else if (reentranceTicket.EndsWith("%3B"))
          {
            reentranceTicket = reentranceTicket.Substring(0, reentranceTicket.Length - 3);
          }

        }
      }

      // When there is no ticket, or no keyword follows it, the full string goes on.
      // New_ParseConnectionOptions handles a lone ticket segment by assigning the ticket again.
      if (!reentranceTicket.IsSet() || firstIndexOfOption < 0)
      {
        return connectionOptions;
      }

      return connectionOptions.Substring(firstIndexOfOption);
    }

    /// <summary>
    /// The ticket is separated first, while "%3B" boundaries are still recognisable. After that the
    /// rest is unescaped and split on ';'. Each segment sets one group of properties, and segments
    /// that match no keyword are treated as user:password.
    /// </summary>
    private void New_ParseConnectionOptions(string connectionOptions)
    {
      string connectionString = CONNECTION_OPTION + "=";
      string ssoHandle = SSO_OPTION + "=";
      string proxyAuth = PROXY_AUTH_OPTION + "=";
      string proxy = PROXY_OPTION + "=";
      string proxy_secure = PROXY_SECURE_OPTION + "=";
      string exactOssValue = OSS_FLAG + "=true";
      string guiservicehost = GUISERVICEHOST_OPTION + "=";
      string remoteDebuggingport = REMOTE_DEBUGGING_PORT + "=";
      string reentranceTicket;

      connectionOptions = SeparateSso2Ticket(connectionOptions, out reentranceTicket);
      if (reentranceTicket.IsSet())
      {
        ReentranceTicket = reentranceTicket;
      }

      // Unescaping here restores user and password text that Render escaped, such as "%40" back to
      // '@'.
      connectionOptions = connectionOptions.UnescapeDataString();
      // Keeps the raw user name so it can be assigned again after the loop, once the final
      // ConnectionType is known.
      string user = null;
      string[] optionSegments = connectionOptions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string segment in optionSegments)
      {
        // Keywords are matched case-insensitively through this lowered copy. Proxy user, proxy
        // password and SSO parameter are taken from the segment as given, already unescaped; host
        // values reach the properties in lower case.
        var segmentLowered = segment.ToLowerInvariant();
        if (segmentLowered.StartsWith(connectionString))
        {
          // Both "r3" and "abap" select Abap. Any other value throws. If several connection=
          // segments are given, the last one wins.
          string connectionIdentifier = segmentLowered.Substring(connectionString.Length);
          switch (connectionIdentifier)
          {
            case "r3":
            case "abap":
              ConnectionType = ConnectionType.Abap;
              break;
            case "abap_without_login":
              ConnectionType = ConnectionType.Abap_Without_Login;
              break;
            case "portal_without_login":
              ConnectionType = ConnectionType.Portal_Without_Login;
              break;
            case "portal":
              ConnectionType = ConnectionType.Portal;
              break;
            case "fiori":
              ConnectionType = ConnectionType.Fiori;
              break;
            default:
              throw new ArgumentException("Unknown connection type: " + segment);
          }
        }
        else if (segmentLowered.StartsWith(ssoHandle))
        {
          // The SSO parameter keeps its original case and ends at the first ':'. Anything after
          // that colon is dropped.
          var restShortend = segment.Substring(ssoHandle.Length);
          int endIndexOfSsoParameter = restShortend.IndexOf(":");
          if (endIndexOfSsoParameter < 0) endIndexOfSsoParameter = restShortend.Length;
          SsoParameter = restShortend.Substring(0, endIndexOfSsoParameter);
        }
        else if (segmentLowered.StartsWith(proxyAuth))
        {
          var restShortend = segment.Substring(proxyAuth.Length);
          int endIndexOfProxyUser = restShortend.IndexOf(":");
          if (endIndexOfProxyUser < 0) endIndexOfProxyUser = restShortend.Length;
          // The proxy user keeps its original case and ends at the first ':'.
          ProxyUser = restShortend.Substring(0, endIndexOfProxyUser);
          // Without a ':' the end index equals the length, so no proxy password is set. With one,
          // the rest after it, which may be empty, becomes the proxy password.
          if(endIndexOfProxyUser <= restShortend.Length - 1) {
            ProxyPassword = restShortend.Substring(endIndexOfProxyUser + 1).AsSecureString();
          }
        }
        else if (segmentLowered.StartsWith(proxy))
        {
          // Taken from the lowered segment, so "proxy=Host:8080" gives server "host" and port
          // "8080".
          var restShortend = segmentLowered.Substring(proxy.Length);
          int endIndexOfProxyServer = restShortend.IndexOf(":");
          if (endIndexOfProxyServer < 0) endIndexOfProxyServer = restShortend.Length;
          ProxyServer = restShortend.Substring(0, endIndexOfProxyServer);
          // A port is set only when a ':' was found. "proxy=host:" gives an empty port.
          if (endIndexOfProxyServer <= restShortend.Length - 1)
          {
            ProxyPort = restShortend.Substring(endIndexOfProxyServer + 1);
          }

        }
        else if (segmentLowered.StartsWith(proxy_secure))
        {
          var restShortend = segmentLowered.Substring(proxy_secure.Length);
          int endIndexOfProxyServer = restShortend.IndexOf(":");
          if (endIndexOfProxyServer < 0) endIndexOfProxyServer = restShortend.Length;
          ProxySecureServer = restShortend.Substring(0, endIndexOfProxyServer);
          if (endIndexOfProxyServer <= restShortend.Length - 1)
          {
            ProxySecurePort = restShortend.Substring(endIndexOfProxyServer + 1);
          }

        }
        else if (segmentLowered.StartsWith(exactOssValue))
        {
          // Only the exact lowered prefix "oss=true" sets the flag. A segment like "oss=false"
          // falls through to the last branch, which has no ':', so it only assigns the ticket
          // again.
          IsOssConnection = true;
        }
        else if (segmentLowered.StartsWith(guiservicehost))
        {
          // Written to the field directly, without the logging setter, and lowercased.
          _guiservicehost = segmentLowered.Substring(guiservicehost.Length);
        }
        else if (segmentLowered.StartsWith(remoteDebuggingport))
        {
          _remoteDebuggingPort = segmentLowered.Substring(remoteDebuggingport.Length);
        } 
        else
        {
          // A segment without ':' assigns the separated ticket again, which may be empty. A
          // segment with ':' is read as user:password, split at the first ':'.
          int indexOfColon = segment.IndexOf(":");
          if (indexOfColon < 0)
          {
            ReentranceTicket = reentranceTicket;
            continue;
          }
          user = segment.Substring(0, indexOfColon);
          // This assignment uppercases the name only if an Abap connection was in effect at this
          // point. The assignment after the loop corrects the order dependence.
          User = user;
          // IndexOf always returns an index inside the string, so this holds whenever a ':' was
          // found. "user:" therefore sets an empty password.
          if (indexOfColon <= segment.Length - 1)
          {
            Password = segment.Substring(indexOfColon + 1).AsSecureString();
          }
        }
      }
      // Set again once the connection type is known, as the user may come before it.
      if (user.IsSet()) User = user;
    }

    public static bool IsSameAuthority(string url1, string url2) {
      try {
        return new Uri(url1).GetLeftPart(UriPartial.Authority) ==
          new Uri(url2).GetLeftPart(UriPartial.Authority);
      }
      catch (Exception ignored) {
        DebugUtil.IgnoreException(ignored, "no valid: url1=" + url1 + " url2="+url2);
        return false;
      }
    }

    /// <summary>
    /// Static function to render a standard Sap NWBC URL, based on data (which you would usually find within a direct startup configuration)
    /// </summary>
    /// <param name="connectionUrl">same as SAPNWBC_MENU urls connection_url</param>
    /// <param name="optionalUser">if an user should be indicated within the URL</param>
    /// <param name="optionalPwd">if an password should be indicated within the URL</param>
    /// <param name="optionalAbapClient">if an ABAP client should be indicated within the URL</param>
    /// <param name="canvasInAppWindow">if not: canvas is main (default)</param>
    /// <param name="optionalCanvasUrl">if any, canvas is this, replacing ~canvas within the server URL</param>
    /// <returns>the Sap NWBC URL; null if no connection URL is given</returns>
    public static String Render(string connectionUrl, ConnectionType connectionType,
      string optionalUser = null, string optionalPwd = null, string optionalAbapClient = null, string optionalLanguage = null,
      bool canvasInAppWindow = false, string optionalCanvasUrl = null, bool isSapguiTransaction = false,
      string optionalRoleName = null, string optionalOriginId = null, string optionalTestRoleName = null, string intent = "")
    {
      // Writes the prefix, then "user:pwd;connection=<name>@" when either part is present, then
      // the target. Client, language, test role and intent are added afterwards. Unset connection
      // URLs give null.
      if (!connectionUrl.IsSet())
      {
        return null; // should not happen, in this case used as an indicator of something went wrong
      }

      StringBuilder sb = new StringBuilder();

      sb.Append(NEW_PROTOCOL);

      bool connOptionsStarted = false;
      bool involvedIframeDownload = false;
      bool hasOptionalUser = optionalUser.IsSet();
      if (hasOptionalUser)
      {
        // User and password are escaped, so '@', '/' and '%' in them keep their place in the link.
        sb.Append(Uri.EscapeDataString(optionalUser)).Append(":");
        connOptionsStarted = true;

        if (optionalPwd.IsSet())
        { // just indicated when exists
          sb.Append(Uri.EscapeDataString(optionalPwd));
        }
      }
      // ConnectionType is compared to null, so a null type writes no connection option and leaves
      // the parser at its Abap default.
      if (connectionType != null)
      {
        connOptionsStarted = true;
        if (hasOptionalUser)
        {
          sb.Append(";");
        }
        sb.Append("connection=");
        sb.Append(connectionType.NameAsInSapNwbcUrl);
      }

      // The '@' is written only after options, which matches how New_ParseUrl decides whether
      // options are present.
      if (connOptionsStarted)
      {
        sb.Append("@");
      }

      if (optionalCanvasUrl.IsSet()) {
        try {
          if (optionalCanvasUrl.StartsWith("/")) { // assume a valid server relative path
            Uri tempUri = new Uri(connectionUrl);
            optionalCanvasUrl = tempUri.Scheme + "://" + tempUri.Host + ":" + tempUri.Port + optionalCanvasUrl;
          }

          Uri canvasUri = new Uri(optionalCanvasUrl);
          // the following applies: if some canvas URL is received, it can only be used,
          // *if* it has the same host as the connection URL the system uses
          // this includes the special case that is "/~canvas" is set as Url and "/" is the base Url
          bool isSameAuthority = IsSameAuthority(optionalCanvasUrl, connectionUrl);
          bool isRoleUrl = optionalRoleName.IsSet() && optionalOriginId.IsSet();

          // A canvas on a different host is usable only through a role entry. Otherwise the canvas
          // URL itself is returned instead of a sap-nwbc link.
          if (isSameAuthority || isRoleUrl) {
            if (connectionType == ConnectionType.Abap) {
              // GetLeftPart(Path) drops the query and fragment of the connection URL. A '/' is
              // then added if needed before "~canvas".
              string serverRelativeUrl = new Uri(connectionUrl).GetLeftPart(UriPartial.Path);
              sb.Append(serverRelativeUrl); // assume port is included
              if (!serverRelativeUrl.EndsWith("/")) {
                sb.Append("/");
              }

              // Produces the ";window=...;client=..." form that New_ParseCanvasOptions reads back.
              sb.Append("~canvas;window=");
              sb.Append(canvasInAppWindow ? "app" : "main");
              if (optionalAbapClient.IsSet()) {
                sb.Append(";client=" + optionalAbapClient);
              }

              if (isRoleUrl) {
                // Written as "roleEntry". The parser lowercases the type segment, so it matches
                // "roleentry" there.
                sb.Append("/roleEntry/");
                sb.Append(optionalRoleName);
                sb.Append(":");
                sb.Append(optionalOriginId);
              } else {
                // Looks for a "~transaction=" argument in the canvas query. For example,
                // "?~transaction=SU01&x=1" gives "/transaction/SU01". If none is found, the canvas
                // path and query are used as a "/url" target instead.
                if (isSapguiTransaction) {
                  isSapguiTransaction = false; // reset just in case it wasn't in the right format
                  var segments = canvasUri.Query.Split(new[] { '?', '&' });
                  foreach (var segment in segments) {
                    if (segment.ToLowerInvariant().StartsWith("~transaction=")) {
                      isSapguiTransaction = true;
                      sb.Append("/transaction/" + segment.Substring("~transaction=".Length));
                      break;
                    }
                  }
                }

                if (!isSapguiTransaction) {
                  sb.Append("/url");
                  sb.Append(canvasUri.PathAndQuery);
                }
              }
            }
            else if (connectionType == ConnectionType.Fiori) {
              // With an intent, the connection URL is used without its query. Client and language
              // are added back by AppendQuery, and the intent is added after '#'.
              if(intent.IsSet()) {
                // Take out 'sap-client' from 'connectionUrl' and append it to 'canvaUrl' if we have a intent
                // because client ~bootstrap has its own paramter 'sap-client'
                var normalizedCanvasUrl = connectionUrl.Contains("?")
                  ? connectionUrl.Substring(0, connectionUrl.IndexOf("?", StringComparison.InvariantCulture))
                  : connectionUrl;
                sb.Append(normalizedCanvasUrl);
              } else if (optionalCanvasUrl.IsSet() && !optionalCanvasUrl.Equals(connectionUrl)) {
                // Case: Standalone mode
                sb.Append(optionalCanvasUrl);
                // This case keeps the canvas URL exactly as given, so no client or language query
                // is appended later.
                involvedIframeDownload = true;
              } else {
                sb.Append(connectionUrl);
              }
            }
            else { // if we immediately know that the system cannot handle the canvas information
              // Other connection types use the connection URL, and the canvas information is not
              // carried into the link.
              sb.Append(connectionUrl);
            }
          } else {
            Log.Debug("Cannot render a direct startup URL if hosts are different: ", connectionUrl, " canvas=", optionalCanvasUrl);
            return optionalCanvasUrl;
          }
        } catch (Exception ignored) {
          // Any failure, such as a canvas URL that Uri cannot parse, returns the canvas URL as it
          // is.
          Log.LogException(ignored, "Failed to render canvas URL within direct startup URL");
          return optionalCanvasUrl;
        }

      } else {
        sb.Append(connectionUrl);
      }

      if(optionalTestRoleName.IsSet()) {
        // "~roletest" ends the path, before any query, with exactly one slash before it.
        int pathEnd = sb.ToString().IndexOf('?');
        if(pathEnd < 0) pathEnd = sb.Length;
        sb.Insert(pathEnd, (sb[pathEnd - 1] != '/' ? "/" : "") + "~roletest/" + optionalTestRoleName);
      }

      string result = sb.ToString();

      // The arguments are empty strings when unset. AppendQuery skips them because their key is
      // not set.
      if(!involvedIframeDownload) {
        AppendQuery(ref result,
          optionalAbapClient.IsSet() ? "sap-client=" + optionalAbapClient : "",
          optionalLanguage.IsSet() ? "sap-language=" + optionalLanguage : "");
      }
      
      // The intent goes after the query, because a fragment must come last in the link.
      if(intent.IsSet()) {
        result = result + "#" + intent;
      }

      return result;
    }

    /// <summary>
    /// Merges the url's query and the given "key=value" items into one dictionary, then rebuilds
    /// the query. A given item replaces an existing key. For example, "h/x?sap-client=1&amp;a" with
    /// "sap-client=2" gives sap-client 2, and "a" stays as a bare key. Unset input is left
    /// untouched.
    /// </summary>
    public static void AppendQuery(ref string url, params string[] querys)
    {
      if (!url.IsSet()) return;

      Dictionary<string, string> queryList = new Dictionary<string, string>();

      int breakpos = url.IndexOf('?');
      // A '?' found at index 0 is not treated as the start of a query here.
      if(breakpos > 0) {
        string query = url.Substring(breakpos + 1);
        string[] segments = query.Split(new char[]{'&'});
        foreach(string segment in segments){
          // Split at the first '=' only, so values that contain '=' are kept whole.
          string [] kvp = segment.Split(new char[]{'='}, 2);
          string key = kvp.Length > 0 ? kvp[0] : null;
          string val = kvp.Length > 1 ? kvp[1] : null;
          if(key.IsSet()) {
            queryList[key] = val;
          }
        }
      }
     
      foreach(string query in querys) {
        // The split is limited to two parts, so an item like "k=a=b" keeps "a=b" as its value.
        string[] kvp = query.Split(new char[]{'='}, 2);
        string key = kvp.Length > 0 ? kvp[0] : null;
        string val = kvp.Length > 1 ? kvp[1] : null;
        if(key.IsSet()) {
          queryList[key] = val;
        }
      }

      StringBuilder sb = new StringBuilder();

      // The base is written without the old query, because all old and new arguments come back
      // from the dictionary.
      sb.Append(breakpos > 0 ? url.Substring(0, breakpos) : url);

      if(queryList.Count > 0) {
        sb.Append('?');
        foreach(string key in queryList.Keys) {
          sb.Append(key);

          string val = queryList[key];
          if(val.IsSet()) {
            sb.Append("=");
            sb.Append(val);
          }
          sb.Append("&");
        }
        // Removes the '&' that follows the last pair.
        sb.Length -= 1;
      }

      url = sb.ToString();
    }

    #region UrlParser
    /// <summary>
    /// A query-argument map that compares keys with the dictionary's default, case-sensitive
    /// comparer. It is filled from the text after the first '?', and its ToString renders it back
    /// in the same form AppendQuery uses.
    /// </summary>
    public class UrlQuery : Dictionary<string, string>
    {
      internal UrlQuery() { }

      /// <summary>
      /// Adds to the existing entries without clearing them, and a repeated key keeps its last
      /// value. Values stay escaped. A key with no '=' is stored with a null value.
      /// </summary>
      internal void ParseUrlQuery(string url)
      {
        if (!url.IsSet()) return;
        int breakpos = url.IndexOf('?');
        if (breakpos < 0) return;

        string query = url.Substring(breakpos + 1);
        string[] segments = query.Split(new char[] { '&' });
        foreach (string segment in segments)
        {
          string[] kvp = segment.Split(new char[] { '=' }, 2);
          string key = kvp.Length > 0 ? kvp[0] : null;
          string val = kvp.Length > 1 ? kvp[1] : null;
          if (key.IsSet())
          {
            this[key] = val;
          }
        }
      }

      /// <summary>
      /// For example, {"sap-client":"100","x":null} renders as "?sap-client=100&amp;x". An empty
      /// map renders as "", so appending it to LoginUrl adds nothing.
      /// </summary>
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();

        if (Count > 0)
        {
          sb.Append('?');
          foreach (string key in Keys)
          {
            sb.Append(key);

            string val = this[key];
            if (val.IsSet())
            {
              sb.Append("=");
              sb.Append(val);
            }
            sb.Append("&");
          }
          sb.Length -= 1;
        }

        return sb.ToString();
      }
    }
    #endregion UrlParser
  }
}
