using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the program once for the whole run, as Main does: Linux holds the local site's port in
// TIME_WAIT for a minute after it answers, so a second start in the same run could not bind it.
public sealed class ProgramFixture : IDisposable
{
    public readonly string AppFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
    public readonly string DataFolder;
    public readonly Form Window;
    private static Exception failure;

    public ProgramFixture()
    {
        string temp = Path.Combine(Path.GetTempPath(), "daldetra-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daldetra Global");
        // An old browser profile for the window to move when it opens.
        string oldStore = Path.Combine(DataFolder, "Browser", "Default", "Local Storage", "leveldb");
        Directory.CreateDirectory(oldStore);
        foreach (string name in new[] { "CURRENT", "MANIFEST-000001", "000003.log", "000005.ldb", "LOCK", "LOG" })
            File.WriteAllText(Path.Combine(oldStore, name), name);
        Start(false);
        Window = Until(() => Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null);
        Until(() => Request("GET /assets/brochures/en.pdf").Length > 0 ? "" : null);
    }

    public static Thread Start(bool background)
    {
        var thread = new Thread(() =>
        {
            try { TelnoDex.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"), background); }
            catch (Exception error) { failure = error; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    public static T Until<T>(Func<T> probe) where T : class
    {
        for (int i = 0; i < 100; i++)
        {
            if (failure != null) throw new InvalidOperationException("The program stopped.", failure);
            try
            {
                T value = probe();
                if (value != null) return value;
            }
            catch (SocketException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException();
    }

    public T OnWindow<T>(Func<T> action)
    {
        return (T)Window.Invoke(action);
    }

    // Sends one raw request to the local site and returns the whole answer, head and body.
    public static string Request(string line, string headers = "Host: 127.0.0.1:46173\r\n", string body = "")
    {
        using (var client = new TcpClient("127.0.0.1", 46173))
        using (var stream = client.GetStream())
        {
            byte[] request = Encoding.UTF8.GetBytes(line + " HTTP/1.1\r\n" + headers +
                (body.Length > 0 ? "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" : "") + "\r\n" + body);
            stream.Write(request, 0, request.Length);
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }

    public static int Status(string answer)
    {
        return int.Parse(answer.Split(' ')[1]);
    }

    public static string Body(string answer)
    {
        return answer.Substring(answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
    }

    public void Dispose()
    {
        // The tray's Exit item.
        OnWindow(() => { Application.ExitThread(); return ""; });
    }
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture> { }
