/*
 * Checks the running program through the shared fixture. Raw requests test the local site, while
 * reflection and OnWindow calls test the window's controls, bounds and lifetime on its own thread.
 * Until retries while the window is still building its screen. Label reads the recovery texts by
 * index, so the tests follow the program's own wording.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("program")]
public sealed class ProgramTests
{
    private readonly ProgramFixture program;

    public ProgramTests(ProgramFixture program)
    {
        this.program = program;
    }

    /// <summary>
    /// Depth-first: each control is yielded before its descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandchild in All(child)) yield return grandchild;
        }
    }

    private static string Label(int index)
    {
        // Found by name in TelnoDex's assembly; indexes follow the order of RecoveryText.Labels.
        var labels = (string[])typeof(TelnoDex).Assembly.GetType("RecoveryText").GetField("Labels").GetValue(null);
        return labels[index];
    }

    [Fact]
    public void LocalSiteServesListedFilesOnlyToItsOwnPages()
    {
        string brochure = ProgramFixture.Request("GET /assets/brochures/en.pdf");
        Assert.Equal(200, ProgramFixture.Status(brochure));
        Assert.Contains("Content-Type: application/pdf", brochure);
        Assert.StartsWith("%PDF", ProgramFixture.Body(brochure));
        Assert.Equal(403, ProgramFixture.Status(ProgramFixture.Request("GET /assets/brochures/en.pdf", "Host: localhost:46173\r\n")));
        Assert.Equal(403, ProgramFixture.Status(ProgramFixture.Request("GET /assets/brochures/en.pdf",
            "Host: 127.0.0.1:46173\r\nSec-Fetch-Site: cross-site\r\n")));
        // A file that is not listed gives 404, while a listed file with the wrong method gives
        // 405.
        Assert.Equal(404, ProgramFixture.Status(ProgramFixture.Request("GET /service.json")));
        Assert.Equal(405, ProgramFixture.Status(ProgramFixture.Request("POST /assets/brochures/en.pdf")));
    }

    [Fact]
    public void WindowOpensOnTheStartupErrorWithBothButtons()
    {
        // Waits until the "Try again" button is visible, since the error screen may not be built
        // on the first read.
        string[] texts = ProgramFixture.Until(() => program.OnWindow(() =>
        {
            var visible = All(program.Window).Where(control => control.Visible).Select(control => control.Text).ToArray();
            return visible.Contains(Label(1)) ? visible : null;
        }));
        Assert.Contains(Label(0), texts);
        // The error's second line names the failed step and opens its hex code.
        Assert.Contains(texts, text => text.StartsWith(Label(2) + Environment.NewLine + "Microsoft WebView2 Runtime (0x", StringComparison.Ordinal));
    }

    [Fact]
    public void F11SwitchesBetweenFullScreenAndTheCentredWindow()
    {
        // ProcessCmdKey is protected, so it is called through reflection with an empty Message.
        MethodInfo key = typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
        Func<Rectangle> pressF11 = () => program.OnWindow(() =>
        {
            key.Invoke(program.Window, new object[] { new Message(), Keys.F11 });
            return program.Window.Bounds;
        });
        Rectangle screen = program.OnWindow(() => Screen.PrimaryScreen.Bounds);
        Rectangle area = program.OnWindow(() => Screen.PrimaryScreen.WorkingArea);
        // The window starts full screen, covering the primary screen's bounds.
        Assert.Equal(screen, program.OnWindow(() => program.Window.Bounds));
        Rectangle restored = pressF11();
        Assert.True(restored.Width < area.Width && restored.Height < area.Height);
        // Equal margins mean the window is centred; for example, with an area 1920 wide, a window
        // spanning 160 to 1760 leaves 160 on each side.
        Assert.Equal(area.Right - restored.Right, restored.Left - area.Left);
        Assert.Equal(area.Bottom - restored.Bottom, restored.Top - area.Top);
        Assert.Equal(screen, pressF11());
    }

    [Fact]
    public void ClosingHidesTheWindowAndASecondStartShowsItAgain()
    {
        // Close only hides the window; it is not disposed.
        program.OnWindow(() => { program.Window.Close(); return ""; });
        Assert.False(program.OnWindow(() => program.Window.Visible));
        Assert.False(program.Window.IsDisposed);
        // Join waits for the second run to end, so the test goes on only if that run hands over to
        // the existing window and returns.
        ProgramFixture.Start(false).Join();
        ProgramFixture.Until(() => program.OnWindow(() => program.Window.Visible ? "" : null));
        Assert.Single(Application.OpenForms.Cast<Form>(), form => form.GetType().Name == "DaldetraWindow");
    }

    [Fact]
    public void CatalogueListsTheBrochuresPresent()
    {
        string french = Path.Combine(ProgramFixture.AppFolder, "assets", "brochures", "fr.pdf");
        // Moving French away shows that the list follows the files present; the finally puts it
        // back.
        File.Move(french, french + ".away");
        try
        {
            Button open = program.OnWindow(() => All(program.Window).OfType<Button>().First(button => button.Text == Label(0)));
            // BeginInvoke queues the click without waiting for it, so a catalogue that holds the
            // window thread while open cannot stall the test; the form is then found by polling.
            program.Window.BeginInvoke((MethodInvoker)open.PerformClick);
            Form catalogue = ProgramFixture.Until(() => program.OnWindow(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "OfflineCatalogue")));
            string[] names = program.OnWindow(() => All(catalogue).OfType<ListBox>().Single().Items.Cast<object>().Select(item => item.ToString()).ToArray());
            program.OnWindow(() => { catalogue.Close(); return ""; });
            // The order follows the catalogue's language table, with French left out.
            Assert.Equal(new[] { "English", "中文", "العربية", "Español", "Português" }, names);
        }
        finally { File.Move(french + ".away", french); }
    }

    [Fact]
    public void OldBrowserProfileMovesIntoTheNewOneWithoutLockAndLog()
    {
        string store = Path.Combine(program.DataFolder, "WebView", "EBWebView", "Default", "Local Storage", "leveldb");
        // The fixture wrote six files to the old profile; only four arrive, and ordinal order puts
        // digits before capitals.
        Assert.Equal(new[] { "000003.log", "000005.ldb", "CURRENT", "MANIFEST-000001" },
            Directory.GetFiles(store).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray());
        Assert.Equal("CURRENT", File.ReadAllText(Path.Combine(store, "CURRENT")));
    }
}
