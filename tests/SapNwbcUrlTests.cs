/*
 * Checks SapNwbcUrl in both directions. The constructor parses a link into its target type,
 * client, credentials, proxy, query and intent. Render builds links from parts, and round trips
 * tie the two together. The static helpers AppendQuery and IsSameAuthority are checked on their
 * own. Each malformed link in the theory is expected to throw ArgumentException from the
 * constructor.
 */
using System;

using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util;
using Xunit;

public class SapNwbcUrlTests
{
    /// <summary>
    /// Shared prefix for the target-type cases. Because window=app and client=100 sit in the canvas
    /// segment, each case must report OpenAppWindow and client 100, whatever target path follows
    /// the trailing slash.
    /// </summary>
    private const string Canvas = "sap-nwbc:http://h:8000/sap/~canvas;window=app;client=100/";

    [Theory]
    [InlineData("wda;client_type=html/app", TargetType.WDA, true)]
    [InlineData("transaction/SU01?x=1", TargetType.Transaction, true)]
    [InlineData("url/sap/x", TargetType.URL, false)]
    [InlineData("roleentry/R:O", TargetType.RoleEntry, true)]
    [InlineData("obn/o", TargetType.OBN, true)]
    [InlineData("applicationalias/a", TargetType.ApplicationAlias, true)]
    public void ParsesEachTargetType(string path, TargetType targetType, bool needsResolution)
    {
        SapNwbcUrl url = new SapNwbcUrl(Canvas + path);

        Assert.Equal(targetType, url.TargetType);
        // Only the url target is expected to report false; every other target type in the theory
        // reports true.
        Assert.Equal(needsResolution, url.NeedsResolution);
        Assert.True(url.OpenAppWindow);
        Assert.Equal("100", url.AbapClient);
    }

    [Fact]
    public void ParsesTargetDetails()
    {
        Assert.Equal(WdaClientType.Html, new SapNwbcUrl(Canvas + "wda;client_type=html/app").WdaClientType);
        // The query after the transaction code is not part of R3Transaction: 'SU01?x=1' yields
        // 'SU01'.
        Assert.Equal("SU01", new SapNwbcUrl(Canvas + "transaction/SU01?x=1").R3Transaction);
    }

    [Fact]
    public void ParsesConnectionOptionsQueryAndIntent()
    {
        SapNwbcUrl url = new SapNwbcUrl("sap-nwbc:TICKET;connection=fiori;alice:Secr3t;proxy=PX:8080;proxy-secure=spx:8443;oss=true;"
            + "guiservicehost=gh;remotedebuggingport=9222@http:/h:8000/sap/~canvas/url/x?sap-language=DE&a=1#Shell-home");

        Assert.Equal("TICKET", url.ReentranceTicket);
        Assert.Same(ConnectionType.Fiori, url.ConnectionType);
        Assert.Equal("alice", url.User);
        Assert.Equal("Secr3t", url.Password.AsString());
        // The proxy host is given as 'PX' but expected as 'px', so proxy server names are
        // lower-cased, while proxy credentials keep their case.
        Assert.Equal(new[] { "px", "8080", "spx", "8443" }, new[] { url.ProxyServer, url.ProxyPort, url.ProxySecureServer, url.ProxySecurePort });
        Assert.True(url.IsOssConnection);
        Assert.Equal("gh", url.GuiServiceHost);
        Assert.Equal("9222", url.RemoteDebuggingPort);
        Assert.Equal("DE", url.Language);
        Assert.Equal("#Shell-home", url.Intent);
        // LoginUrl is the part before '/~canvas'. The user and password are put in as sap-user and
        // sap-password ahead of the link's own query, and the '#Shell-home' fragment is dropped.
        Assert.Equal("http://h:8000/sap?sap-user=alice&sap-password=Secr3t&sap-language=DE&a=1", url.LoginUrl);
    }

    [Theory]
    [InlineData("http://h/")]
    [InlineData("sap-nwbc:nohost")]
    [InlineData("sap-nwbc:http://h/~canvas")]
    [InlineData("sap-nwbc:http://h/~canvas;window=x/url/a")]
    [InlineData("sap-nwbc:http://h/~canvas/foo/a")]
    [InlineData("sap-nwbc:connection=x@http://h/")]
    [InlineData("sap-nwbc:http://h/~canvas/wda;client_type=x/a")]
    public void RejectsMalformedLinks(string link)
    {
        // The cases, in order: no link scheme, no host, a canvas with no target path, an unknown
        // window value, an unknown target type, an unknown connection type and an unknown
        // client_type.
        Assert.Throws<ArgumentException>(() => new SapNwbcUrl(link));
    }

    [Fact]
    public void RendersLinks()
    {
        // With isSapguiTransaction set, a webgui canvas carrying ~transaction=SU01 becomes a
        // transaction target under the default window=main, and the rendered link parses back to
        // SU01.
        string transaction = SapNwbcUrl.Render("http://h:8000/sap/bc/", ConnectionType.Abap,
            optionalCanvasUrl: "/sap/bc/gui/sap/its/webgui?~transaction=SU01", isSapguiTransaction: true);
        Assert.Equal("sap-nwbc:connection=ABAP@http://h:8000/sap/bc/~canvas;window=main/transaction/SU01", transaction);
        Assert.Equal("SU01", new SapNwbcUrl(transaction).R3Transaction);

        // With a client and language, sap-client and sap-language are appended to the canvas query
        // and client=100 goes into the canvas segment; the true argument yields window=app.
        Assert.Equal("sap-nwbc:alice:pw;connection=ABAP@http://h:8000/sap/bc/~canvas;window=app;client=100/url/sap/bc/x?y=1&sap-client=100&sap-language=DE",
            SapNwbcUrl.Render("http://h:8000/sap/bc/", ConnectionType.Abap, "alice", "pw", "100", "DE", true, "/sap/bc/x?y=1"));
        // A role name and origin id give the roleEntry target R:O, which replaces the canvas URL
        // even though that URL is on another host.
        Assert.Equal("sap-nwbc:connection=ABAP@http://h:8000/sap/bc/~canvas;window=main/roleEntry/R:O",
            SapNwbcUrl.Render("http://h:8000/sap/bc/", ConnectionType.Abap, optionalCanvasUrl: "http://other/x", optionalRoleName: "R", optionalOriginId: "O"));
        // For Fiori the base URL is kept with its query, no ~canvas segment is added, and the
        // intent becomes the fragment.
        Assert.Equal("sap-nwbc:connection=FIORI@https://f/ui?sap-client=100#Shell-home",
            SapNwbcUrl.Render("https://f/ui?sap-client=100", ConnectionType.Fiori, optionalAbapClient: "100", optionalCanvasUrl: "https://f/ui", intent: "Shell-home"));
        // A canvas on another host with nothing else to carry is returned unchanged rather than
        // wrapped; an empty base yields null.
        Assert.Equal("http://other/x", SapNwbcUrl.Render("http://h/", ConnectionType.Abap, optionalCanvasUrl: "http://other/x"));
        Assert.Null(SapNwbcUrl.Render("", ConnectionType.Abap));
    }

    [Fact]
    public void AppendsQueryAndComparesAuthorities()
    {
        string url = "http://h/x?a=1&b=2";
        // An existing key is replaced in place, an empty part is skipped and a new key is appended
        // even without a value: 'a=1&b=2' plus 'a=3', '' and 'c' gives 'a=3&b=2&c'.
        SapNwbcUrl.AppendQuery(ref url, "a=3", "", "c");
        Assert.Equal("http://h/x?a=3&b=2&c", url);

        // Port 80 is the http default, so 'h:80' and 'h' match; text that is not a URL is a
        // mismatch rather than an error.
        Assert.True(SapNwbcUrl.IsSameAuthority("http://h:80/a", "http://h/b"));
        Assert.False(SapNwbcUrl.IsSameAuthority("no url", "http://h/b"));
    }

    [Fact]
    public void KeepsValuesThatContainEquals()
    {
        string url = "http://h/x?t=abc==&a=1";
        // Only the first '=' splits key from value, so 'abc==' and 'v=' survive both appending and
        // parsing unchanged.
        SapNwbcUrl.AppendQuery(ref url, "sap-client=100", "k=v=");
        Assert.Equal("http://h/x?t=abc==&a=1&sap-client=100&k=v=", url);

        SapNwbcUrl link = new SapNwbcUrl("sap-nwbc:http://h/sap/~canvas/url/x?t=abc==");
        Assert.Equal("abc==", link.URLParams["t"]);
        Assert.Equal("http://h/sap?t=abc==", link.LoginUrl);
    }

    [Fact]
    public void RendersOneSlashBeforeRoleTest()
    {
        // Whether the slash ends the base URL or the canvas path, exactly one slash comes before
        // ~roletest.
        Assert.Equal("sap-nwbc:connection=ABAP@http://host:8000/sap/bc/~canvas;window=main/url/sap/bc/x/~roletest/TR",
            SapNwbcUrl.Render("http://host:8000/sap/bc/", ConnectionType.Abap, null, null, null, null, false, "/sap/bc/x", false, null, null, "TR"));
        Assert.Equal("sap-nwbc:connection=ABAP@http://host:8000/sap/bc/~canvas;window=main/url/sap/bc/x/~roletest/TR",
            SapNwbcUrl.Render("http://host:8000/sap/bc", ConnectionType.Abap, optionalCanvasUrl: "/sap/bc/x/", optionalTestRoleName: "TR"));
    }

    [Fact]
    public void KeepsTheCaseOfProxyAuthenticationAndSsoParameter()
    {
        // Unlike the user, which is upper-cased, proxy credentials and the SSO parameter keep
        // their case.
        SapNwbcUrl url = new SapNwbcUrl("sap-nwbc:proxy-authentication=PUser:PPass;ssoparameter=AbC@http://h/");

        Assert.Equal("PUser", url.ProxyUser);
        Assert.Equal("PPass", url.ProxyPassword.AsString());
        Assert.Equal("AbC", url.SsoParameter);
    }

    [Fact]
    public void ReadsAUserNameThatHoldsAnOptionKeyword()
    {
        // 'boss' contains the option name 'oss', yet it must be read as the user, upper-cased to
        // BOSS, and not as a ticket.
        SapNwbcUrl url = new SapNwbcUrl("sap-nwbc:boss:pw;connection=abap@http://h/");

        Assert.Equal("BOSS", url.User);
        Assert.Null(url.ReentranceTicket);
        // The escaped ';' is expected to split the list like a plain one, leaving 'TICKET' as the
        // ticket.
        Assert.Equal("TICKET", new SapNwbcUrl("sap-nwbc:TICKET%3Bconnection=abap@http://h/").ReentranceTicket);
    }

    [Fact]
    public void ParsesRenderedCredentialsBack()
    {
        // The password holds '@', '/' and '%41'; Render must escape these so parsing yields the
        // same text, with '%41' left as written.
        SapNwbcUrl url = new SapNwbcUrl(SapNwbcUrl.Render("http://h/", ConnectionType.Abap, "alice", "p@ss/w%41rd"));

        Assert.Equal("ALICE", url.User);
        Assert.Equal("p@ss/w%41rd", url.Password.AsString());
    }
}
