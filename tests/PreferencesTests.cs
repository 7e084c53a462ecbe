using System.IO;
using Xunit;

[Collection("program")]
public sealed class PreferencesTests
{
    private const string Page = "Host: 127.0.0.1:46173\r\nOrigin: http://127.0.0.1:46173\r\n";
    private readonly ProgramFixture program;

    public PreferencesTests(ProgramFixture program)
    {
        this.program = program;
    }

    [Fact]
    public void PageTurnsNotificationsOffWithTheTokenOnly()
    {
        string answer = ProgramFixture.Request("GET /desktop/preferences");
        Assert.Equal(200, ProgramFixture.Status(answer));
        var preferences = ProgramFixture.Json(ProgramFixture.Body(answer));
        Assert.Equal(true, preferences["notifications"]);
        string token = "X-Daldetra-Local: " + preferences["integration"] + "\r\n";
        string file = Path.Combine(program.DataFolder, "desktop-preferences.json");
        try
        {
            Assert.Equal(200, ProgramFixture.Status(ProgramFixture.Request("POST /desktop/preferences", Page + token, "{\"notifications\":false}")));
            Assert.Contains("\"notifications\":false", File.ReadAllText(file));
            // A refusal comes before the body is read, so the body is only declared: unread data
            // would make the close a reset that loses the answer.
            Assert.Equal(403, ProgramFixture.Status(ProgramFixture.Request("POST /desktop/preferences", Page + "Content-Length: 21\r\n")));
            Assert.Equal(400, ProgramFixture.Status(ProgramFixture.Request("POST /desktop/preferences", Page + token, "notifications")));
            Assert.Contains("\"notifications\":false", File.ReadAllText(file));
        }
        finally
        {
            // The announcement test reads since and seen after notifications come back on.
            ProgramFixture.Request("POST /desktop/preferences", Page + token, "{\"notifications\":true}");
        }
        Assert.Contains("\"notifications\":true", File.ReadAllText(file));
    }
}
