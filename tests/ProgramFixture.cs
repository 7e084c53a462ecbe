using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Starts the program once for the whole run, as Main does: Linux holds the local site's port in
// TIME_WAIT for a minute after it answers, so a second start within that minute could not bind it.
public sealed class ProgramFixture : IDisposable
{
    public static readonly string AppFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
    public readonly string DataFolder;
    public readonly string ServiceData;
    public readonly Form Window;
    private readonly Process service;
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
        // The stand-in for the Daldetra service, on the service's own name: .ci/run maps
        // daldetraglobal.example to 127.0.0.1, and Mono trusts the certificate made here.
        ServiceData = Path.Combine(temp, "service");
        Directory.CreateDirectory(Path.Combine(ServiceData, "v1"));
        Directory.CreateDirectory(Path.Combine(ServiceData, "downloads"));
        string later = DateTime.UtcNow.AddHours(1).ToString("o"), earlier = DateTime.UtcNow.AddDays(-1).ToString("o");
        File.WriteAllText(Path.Combine(ServiceData, "v1", "updates"), "[" +
            "{\"id\": \"news\", \"title\": \"New routes\", \"body\": \"Two new routes.\", \"isImportant\": true, \"date\": \"" + later + "\"}," +
            "{\"id\": \"minor\", \"title\": \"Minor\", \"body\": \"\", \"isImportant\": false, \"date\": \"" + later + "\"}," +
            "{\"id\": \"old\", \"title\": \"Old\", \"body\": \"\", \"isImportant\": true, \"date\": \"" + earlier + "\"}]");
        File.WriteAllText(Path.Combine(ServiceData, "downloads", "releases.json"), "{\"windows\": \"1.4.0\"}");
        string cert = Path.Combine(temp, "cert.pem"), key = Path.Combine(temp, "key.pem");
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=daldetraglobal.example " +
            "-addext subjectAltName=DNS:daldetraglobal.example -keyout \"" + key + "\" -out \"" + cert + "\"");
        // Where Mono's store trusts an older certificate of the same name, the first call only
        // removes that one; the second adds this one, or keeps it.
        Run("cert-sync", "--quiet --user \"" + cert + "\"");
        Run("cert-sync", "--quiet --user \"" + cert + "\"");
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "service.py");
        service = Process.Start(new ProcessStartInfo("python3",
            "\"" + stub + "\" \"" + ServiceData + "\" \"" + cert + "\" \"" + key + "\"") { UseShellExecute = false });
        Until(() => { using (new TcpClient("127.0.0.1", 443)) return ""; });
        // A run just before this one leaves the local site's port in TIME_WAIT for about a minute.
        Until(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 46173) { ExclusiveAddressUse = true };
            probe.Start();
            probe.Stop();
            return "";
        }, 600);
        Start(false);
        Window = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "DaldetraWindow"));
        Until(() => Request("GET /assets/brochures/en.pdf").Length > 0 ? "" : null);
    }

    public static Thread Start(bool background)
    {
        var thread = new Thread(() =>
        {
            try { TelnoDex.Run(AppFolder, background); }
            catch (Exception error) { failure = error; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    public static T Until<T>(Func<T> probe, int tries = 100) where T : class
    {
        for (int i = 0; i < tries; i++)
        {
            if (failure != null) throw new InvalidOperationException("The program stopped.", failure);
            try
            {
                T value = probe();
                if (value != null) return value;
            }
            catch (SocketException) { }
            catch (InvalidOperationException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException();
    }

    private static void Run(string program, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed.");
        }
    }

    public static Dictionary<string, object> Json(string text)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
    }

    // Reads a value of desktop-preferences.json as it is on disk.
    public string Preference(string name)
    {
        object value;
        Json(File.ReadAllText(Path.Combine(DataFolder, "desktop-preferences.json"))).TryGetValue(name, out value);
        return value == null ? null : value.ToString();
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
        service.Kill();
        OnWindow(() => { Application.ExitThread(); return ""; });
    }
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture> { }
