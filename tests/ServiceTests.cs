/*
 * Checks the relay from the local site to the test service, and the program's background checks of
 * announcements and releases, against data the fixture wrote. Relay calls carry the integration
 * token from /desktop/preferences in the X-Daldetra-Local header.
 */
using System.IO;
using Xunit;

[Collection("program")]
public sealed class ServiceTests
{
    private readonly ProgramFixture program;

    public ServiceTests(ProgramFixture program)
    {
        this.program = program;
    }

    [Fact]
    public void RelayPassesThePagesCallsToTheService()
    {
        var preferences = ProgramFixture.Json(ProgramFixture.Body(ProgramFixture.Request("GET /desktop/preferences")));
        string page = "Host: 127.0.0.1:46173\r\nX-Daldetra-Local: " + preferences["integration"] + "\r\n";
        string updates = ProgramFixture.Request("GET /api/v1/updates", page);
        Assert.Equal(200, ProgramFixture.Status(updates));
        Assert.Equal(File.ReadAllText(Path.Combine(program.ServiceData, "v1", "updates")), ProgramFixture.Body(updates));
        Assert.Equal(403, ProgramFixture.Status(ProgramFixture.Request("GET /api/v1/updates")));
        // Only v1 paths are relayed.
        Assert.Equal(404, ProgramFixture.Status(ProgramFixture.Request("GET /api/v2/updates", page)));
        Assert.Equal(415, ProgramFixture.Status(ProgramFixture.Request("POST /api/v1/updates", page + "Content-Type: text/plain\r\nContent-Length: 5\r\n")));
        string missing = ProgramFixture.Request("GET /api/v1/missing", page);
        Assert.Equal(404, ProgramFixture.Status(missing));
        // The service's own error body is passed through.
        Assert.Contains("\"message\"", ProgramFixture.Body(missing));
    }

    [Fact]
    public void OnlyImportantAnnouncementsDatedAfterTheStartAreShown()
    {
        // Of the fixture's three updates, only "news" is both important and dated after the start,
        // so it alone should end up as seen.
        ProgramFixture.Until(() => program.Preference("seen") == "news" ? "" : null);
    }

    [Fact]
    public void NewerReleaseIsRecordedAsSeen()
    {
        // releases.json lists 1.4.0 for windows.
        ProgramFixture.Until(() => program.Preference("releaseSeen") == "1.4.0" ? "" : null);
    }
}
