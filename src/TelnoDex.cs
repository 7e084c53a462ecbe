/*
 * Runs a single-instance tray application that serves a local web front end from a loopback HTTP
 * listener and relays approved API calls to a configured HTTPS service. Run claims a named mutex,
 * and a second launch instead sets a named event that a UI timer polls to reveal the window.
 * Accept hands each connection to the thread pool, where Handle parses one request and either
 * serves a listed static file, reads or writes preferences, or passes the call to ForwardService.
 * A background loop polls for announcements and a release file, and shows balloon tips through the
 * hidden UI control. The settings dictionary, revision and the in-flight announcement request are
 * shared across threads under settingsLock, and revision moves on each notifications toggle so
 * that stale polls drop their results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Derives from ApplicationContext so the message loop runs without a main form and keeps running
/// until ExitThread is called.
/// </summary>
public sealed class TelnoDex : ApplicationContext
{
    /// <summary>
    /// Run calls this before any UI is created so the process's windows and notifications share one
    /// explicit shell ID.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>
    /// Address and Website repeat this port, so all three must change together, because Handle
    /// compares the Host header to Address exactly.
    /// </summary>
    private const int Port = 46173;
    private const string Address = "127.0.0.1:46173";
    private const string Website = "http://127.0.0.1:46173/";
    /// <summary>
    /// The Local\ prefix scopes the mutex and the event to the current logon session, giving one
    /// instance per session.
    /// </summary>
    private const string MutexName = @"Local\Daldetra.Global";
    private const string OpenEventName = @"Local\Daldetra.Global.Open";
    /// <summary>
    /// Compared with the "windows" field of the release file, and only a strictly newer version
    /// raises a balloon.
    /// </summary>
    private static readonly Version InstalledVersion = new Version(1, 3, 3);
    private static readonly Uri DownloadsPage = new Uri("https://daldetraglobal.example/downloads/");
    private readonly object settingsLock = new object();
    private readonly string root;
    private readonly string settingsPath;
    private readonly string appData;
    private readonly Uri service;
    /// <summary>
    /// Caps concurrent relayed calls at 12. ForwardService takes a slot with Wait(0), so a call
    /// beyond the cap gets 503 instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim relaySlots = new SemaphoreSlim(12);
    private DaldetraWindow window;
    /// <summary>
    /// 64 hex characters from two GUIDs, new for each process. It is handed out only by GET
    /// /desktop/preferences and must come back on preference POSTs and relayed calls.
    /// </summary>
    private readonly string token =
        Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    private readonly TcpListener server;
    private readonly EventWaitHandle openEvent;
    private readonly NotifyIcon tray;
    private readonly Icon trayIcon;
    private readonly System.Windows.Forms.Timer timer;
    private readonly Control ui;
    private Dictionary<string, object> settings;
    /// <summary>
    /// Holds the announcement request in flight so UpdateSettings and ExitThreadCore can abort it.
    /// ReadAnnouncements clears it only if it still holds the same request.
    /// </summary>
    private HttpWebRequest announcementRequest;
    /// <summary>
    /// Incremented on each notifications toggle. Background work captures the value and discards
    /// its results if it has changed since.
    /// </summary>
    private int revision;
    /// <summary>
    /// Set when the last balloon was a release notice, so the click handler opens the downloads
    /// page instead of the updates page.
    /// </summary>
    private bool releaseBalloon;
    /// <summary>
    /// Volatile because it is set on the UI thread and read without the lock by the accept and
    /// announcement threads.
    /// </summary>
    private volatile bool stopping;

    /// <summary>
    /// With background false, the first instance opens the home page once the loop starts, and a
    /// later launch asks the running instance to open. With background true, a later launch just
    /// exits.
    /// </summary>
    public static void Run(string assets, bool background)
    {
        using (var instance = new Mutex(false, MutexName))
        {
            bool owner;
            // WaitOne(0) tries without blocking. An abandoned mutex left by an instance that died
            // still passes ownership to this thread, so it counts as owned.
            try { owner = instance.WaitOne(0); }
            catch (AbandonedMutexException) { owner = true; }
            if (!owner)
            {
                if (!background)
                {
                    // Retries for about 3 seconds (20 × 150 ms) because the running instance may
                    // not have created the event yet in its constructor.
                    for (int attempt = 0; attempt < 20; attempt++)
                    {
                        try
                        {
                            using (var signal = EventWaitHandle.OpenExisting(OpenEventName)) signal.Set();
                            return;
                        }
                        catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(150); }
                    }
                }
                return;
            }
            try
            {
                SetCurrentProcessExplicitAppUserModelID("Daldetra.Global.Desktop");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new TelnoDex(assets))
                {
                    // BeginInvoke queues OpenApp until Application.Run starts pumping messages.
                    // This works because the constructor already created ui's handle.
                    if (!background) app.ui.BeginInvoke((MethodInvoker)(() => app.OpenApp("home")));
                    Application.Run(app);
                }
            }
            finally { instance.ReleaseMutex(); }
        }
    }

    private TelnoDex(string assets)
    {
        // Normalizes root to end in exactly one separator, so later Path.Combine calls build paths
        // directly beneath it.
        root = Path.GetFullPath(assets).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        appData = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Daldetra Global");
        Directory.CreateDirectory(appData);
        // Raises the per-host connection limit to match the 12 relay slots, so those slots are not
        // throttled further by the framework.
        ServicePointManager.DefaultConnectionLimit = 12;
        settingsPath = Path.Combine(appData, "desktop-preferences.json");
        settings = LoadSettings();
        // service.json must hold apiBaseUrl. A missing or non-string value becomes "", which makes
        // the Uri constructor throw.
        var serviceFile = Deserialize(File.ReadAllText(Path.Combine(root, "service.json")));
        this.service = new Uri(Value(serviceFile, "apiBaseUrl"));
        if (this.service.Scheme != Uri.UriSchemeHttps || this.service.AbsolutePath != "/" ||
            this.service.UserInfo.Length > 0 || !this.service.IsDefaultPort ||
            this.service.Query.Length > 0 || this.service.Fragment.Length > 0)
            throw new InvalidDataException("The Daldetra service address is invalid.");
        server = new TcpListener(IPAddress.Loopback, Port);
        // Stops another socket from binding the same port alongside this one. Start throws if the
        // port is already taken.
        server.ExclusiveAddressUse = true;
        server.Start();
        // An auto-reset event, so each Set from a later launch wakes exactly one timer check and
        // opens the window once.
        openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, OpenEventName);
        ui = new Control();
        // Reading Handle creates the control's window on this thread, which BeginInvoke calls from
        // background threads require.
        IntPtr uiHandle = ui.Handle;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Daldetra Global", null, (sender, e) => OpenApp(null));
        menu.Items.Add("Settings", null, (sender, e) => OpenApp("settings"));
        menu.Items.Add("Exit", null, (sender, e) => ExitThread());
        trayIcon = new Icon(Path.Combine(root, "assets", "daldetra.ico"));
        tray = new NotifyIcon {
            Icon = trayIcon,
            Text = "Daldetra Global",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (sender, e) => OpenApp(null);
        tray.BalloonTipClicked += (sender, e) => {
            OpenApp(releaseBalloon ? null : "updates");
            // window is non-null here because OpenApp on the line above creates it if needed.
            if (releaseBalloon) window.ShowDownloads(DownloadsPage);
        };
        // Polls the event every 500 ms on the UI thread, so OpenApp always runs on the thread that
        // owns the window.
        timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (sender, e) => {
            if (openEvent.WaitOne(0)) OpenApp(null);
        };
        timer.Start();
        // Both threads are background threads, so they do not keep the process alive after the
        // message loop ends.
        new Thread(Accept) { IsBackground = true }.Start();
        new Thread(Announcements) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Creates the window lazily on first use and then reuses it. Callers pass null, "home",
    /// "settings" or "updates" through to Reveal, and every caller here runs on the UI thread.
    /// </summary>
    private void OpenApp(string page)
    {
        if (window == null)
            window = new DaldetraWindow(root, appData, new Uri(Website), service);
        window.Reveal(page);
    }

    /// <summary>
    /// Ends when server.Stop in ExitThreadCore makes AcceptTcpClient throw. A SocketException
    /// raised while not stopping is ignored, and accepting continues.
    /// </summary>
    private void Accept()
    {
        while (!stopping)
        {
            try { ThreadPool.QueueUserWorkItem(Handle, server.AcceptTcpClient()); }
            catch (SocketException) { if (stopping) break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>
    /// Reads one byte at a time so the BufferedStream still holds any body bytes that follow. Each
    /// byte maps to one char, and the trailing CR is dropped, so "GET / HTTP/1.1\r\n" returns "GET
    /// / HTTP/1.1". A closed stream throws EndOfStreamException, which Handle catches as an
    /// IOException.
    /// </summary>
    private static string ReadLine(Stream stream, int limit)
    {
        var bytes = new StringBuilder();
        for (int i = 0; i < limit; i++)
        {
            int value = stream.ReadByte();
            if (value < 0) throw new EndOfStreamException();
            if (value == '\n') return bytes.ToString().TrimEnd('\r');
            bytes.Append((char)value);
        }
        throw new IOException("Request header too long.");
    }

    private void Handle(object input)
    {
        using (var client = (TcpClient)input)
        {
            // The 6-second timeouts bound how long a silent client can hold a pool thread.
            client.ReceiveTimeout = 6000;
            client.SendTimeout = 6000;
            try {
            using (var stream = new BufferedStream(client.GetStream(), 8192))
            {
                // The request line must split on single spaces into exactly three parts. Anything
                // else closes the connection without a reply.
                string[] first = ReadLine(stream, 2048).Split(' ');
                if (first.Length != 3) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Allows at most 47 header lines before the blank line. A non-blank 48th line
                // drops the connection, and for a repeated header the last value wins.
                for (int i = 0; i < 48; i++)
                {
                    string line = ReadLine(stream, 4096);
                    if (line.Length == 0) break;
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                    if (i == 47) return;
                }
                string host;
                // Host must equal the loopback address and port exactly, so "localhost:46173" or a
                // missing Host header gets 403.
                if (!headers.TryGetValue("Host", out host) || host != Address)
                {
                    Respond(stream, 403, "text/plain", new byte[0]);
                    return;
                }
                string method = first[0];
                string target = first[1];
                string path = target.Split('?')[0];
                string fetchSite;
                // Only a header value of exactly "cross-site" is refused. A request without
                // Sec-Fetch-Site passes.
                if (headers.TryGetValue("Sec-Fetch-Site", out fetchSite) && fetchSite == "cross-site")
                {
                    Respond(stream, 403, "text/plain", new byte[0]);
                    return;
                }
                if (path.StartsWith("/api/", StringComparison.Ordinal))
                {
                    // Substring(4) removes "/api" but keeps the slash and the query string, so
                    // "/api/v1/users?x=1" is relayed as "/v1/users?x=1".
                    ForwardService(stream, method, target.Substring(4), headers);
                    return;
                }
                if (path == "/desktop/preferences")
                {
                    if (method == "GET")
                    {
                        // The GET response hands the per-run token to the local page. POST
                        // requests and relayed calls must send it back in X-Daldetra-Local.
                        lock (settingsLock)
                            RespondJson(stream, 200, new {
                                origin = service.GetLeftPart(UriPartial.Authority),
                                integration = token,
                                available = true, notifications = Enabled(settings)
                            });
                        return;
                    }
                    string localToken, origin, length;
                    int size;
                    // A POST must carry the token, the exact local origin and a Content-Length
                    // from 1 to 4096. A chunked body has no Content-Length and therefore gets 403.
                    if (method != "POST" ||
                        !headers.TryGetValue("X-Daldetra-Local", out localToken) ||
                        localToken != token ||
                        !headers.TryGetValue("Origin", out origin) ||
                        origin != Website.TrimEnd('/') ||
                        !headers.TryGetValue("Content-Length", out length) ||
                        !int.TryParse(length, out size) || size < 1 || size > 4096) {
                        Respond(stream, 403, "text/plain", new byte[0]);
                        return;
                    }
                    byte[] body = new byte[size];
                    int read = 0;
                    // Loops because Read can return fewer bytes than asked. If the client closes
                    // early, the connection ends without a reply.
                    while (read < size)
                    {
                        int n = stream.Read(body, read, size - read);
                        if (n == 0) return;
                        read += n;
                    }
                    // Malformed JSON and a JSON null both surface here as ArgumentException and
                    // are answered with 400. An IOException from saving escapes to the outer catch
                    // and closes the connection.
                    try { UpdateSettings(Deserialize(Encoding.UTF8.GetString(body))); }
                    catch (ArgumentException)
                    {
                        Respond(stream, 400, "text/plain", new byte[0]);
                        return;
                    }
                    RespondJson(stream, 200, new { status = "ok" });
                    return;
                }
                // Every route other than preferences and /api/ is read-only.
                if (method != "GET")
                {
                    Respond(stream, 405, "text/plain", new byte[0]);
                    return;
                }
                if (path == "/") path = "/index.html";
                // Only these fixed files and the two asset patterns are served. The asset pattern
                // allows subfolders of letters, digits, '_' and '-' but no dots, so no segment can
                // be "..".
                if (path != "/index.html" && path != "/app.js" &&
                    path != "/locales.js" &&
                    path != "/style.css" && path != "/feed.json" &&
                    !Regex.IsMatch(path, @"^/assets/[a-zA-Z0-9/_-]+\.(png|jpe?g|webp|woff2)$") &&
                    !Regex.IsMatch(path, @"^/assets/brochures/(en|zh|ar|es|fr|pt)\.pdf$")) {
                    Respond(stream, 404, "text/plain", new byte[0]);
                    return;
                }
                // Maps the URL path beneath root, so "/assets/img/logo.png" becomes root +
                // "assets\img\logo.png" on Windows.
                string file = Path.Combine(root, path.Substring(1).Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(file)) {
                    Respond(stream, 404, "text/plain", new byte[0]);
                    return;
                }
                // Only files under /assets/ may be cached for an hour; every other response uses
                // no-store.
                Respond(stream, 200, Mime(file), File.ReadAllBytes(file), path.StartsWith("/assets/"));
            }
            } catch (IOException) { } catch (SocketException) { }
        }
    }

    /// <summary>
    /// Checks the token, method, route, target host and body size in that order, and only then
    /// takes a relay slot. It then checks the content type, streams the body upstream, and copies a
    /// JSON reply back to the local stream.
    /// </summary>
    private void ForwardService(
        Stream local, string method, string target, Dictionary<string, string> headers)
    {
        string localToken, origin;
        // Unlike preference POSTs, Origin is optional here, but when present it must match the
        // local site.
        if (!headers.TryGetValue("X-Daldetra-Local", out localToken) || localToken != token ||
            (headers.TryGetValue("Origin", out origin) && origin != Website.TrimEnd('/')))
        {
            RespondJson(local, 403, new { message = "This request must originate inside the Daldetra app." });
            return;
        }
        if (method != "GET" && method != "POST" && method != "PATCH" &&
            method != "PUT" && method != "DELETE")
        {
            RespondJson(local, 405, new { message = "Unsupported request method." });
            return;
        }
        string path = target.Split('?')[0];
        // The path must be /v1/ followed by segments of letters, digits, '_' or '-', or else be
        // the feed file with GET. The query string is passed on unchecked apart from '#' and '\\'.
        if ((!Regex.IsMatch(path, @"^/v1/[A-Za-z0-9_-]+(/[A-Za-z0-9_-]+)*$") &&
             (path != "/daldetra-app-feed.json" || method != "GET")) ||
            target.IndexOf('#') >= 0 || target.IndexOf('\\') >= 0)
        {
            RespondJson(local, 404, new { message = "This Daldetra service route is unavailable." });
            return;
        }
        Uri destination;
        // Resolves the target against the service root and requires the result to keep the same
        // scheme, host and port as the service.
        if (!Uri.TryCreate(service, target, out destination) ||
            destination.GetLeftPart(UriPartial.Authority) !=
            service.GetLeftPart(UriPartial.Authority))
        {
            RespondJson(local, 400, new { message = "The service address is invalid." });
            return;
        }
        string chunked, length;
        int bodyLength = 0;
        // Any Transfer-Encoding header is refused, so a body needs Content-Length, at most 16 MiB,
        // and a GET must not carry one. Without Content-Length, bodyLength stays 0.
        if (headers.TryGetValue("Transfer-Encoding", out chunked) ||
            (headers.TryGetValue("Content-Length", out length) &&
             (!int.TryParse(length, out bodyLength) || bodyLength < 0 ||
              bodyLength > 16 * 1024 * 1024 || (bodyLength > 0 && method == "GET"))))
        {
            RespondJson(local, 413, new { message = "The request is too large." });
            return;
        }
        // A non-blocking take. The finally of the try below releases the slot on every path,
        // including the early 415 return.
        if (!relaySlots.Wait(0))
        {
            RespondJson(local, 503, new { message = "The desktop app is handling other requests. Try again shortly." });
            return;
        }
        try
        {
        var remote = (HttpWebRequest)WebRequest.Create(destination);
        remote.Method = method;
        // Redirects are not followed, so a 3xx from the service goes through the same status
        // handling as any other reply.
        remote.AllowAutoRedirect = false;
        remote.Accept = "application/json";
        remote.Timeout = 16000;
        remote.ReadWriteTimeout = 24000;
        remote.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        remote.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        string authorization;
        // Only a well-formed Bearer token is passed on, and any other Authorization value is
        // dropped silently. No other client headers besides Idempotency-Key reach the service.
        if (headers.TryGetValue("Authorization", out authorization) &&
            Regex.IsMatch(authorization, @"^Bearer [A-Za-z0-9._-]{1,2048}$"))
            remote.Headers[HttpRequestHeader.Authorization] = authorization;
        string idempotency;
        if (headers.TryGetValue("Idempotency-Key", out idempotency) &&
            Regex.IsMatch(idempotency, @"^[A-Za-z0-9_-]{1,80}$"))
            remote.Headers["Idempotency-Key"] = idempotency;
        // POST, PATCH and PUT always send a Content-Length, which is 0 when there is no body.
        if (method == "POST" || method == "PATCH" || method == "PUT")
            remote.ContentLength = bodyLength;
        if (bodyLength > 0)
        {
            string type;
            // Drops parameters such as charset. If the header is missing, type stays null, fails
            // every comparison below, and gets 415.
            if (headers.TryGetValue("Content-Type", out type)) type = type.Split(';')[0];
            if (type != "application/json" && type != "image/jpeg" &&
                type != "image/png" && type != "image/webp" &&
                !(type == "video/mp4" && method == "PUT" && path.StartsWith("/v1/media/", StringComparison.Ordinal)))
            {
                RespondJson(local, 415, new { message = "Use JSON or a JPEG, PNG, WebP, or MP4 file." });
                return;
            }
            remote.ContentType = type;
            remote.ContentLength = bodyLength;
            // Turns off buffering so a body of up to 16 MiB streams through in 8 KB chunks instead
            // of sitting in memory.
            remote.AllowWriteStreamBuffering = false;
            using (var output = remote.GetRequestStream()) {
                var buffer = new byte[8192];
                while (bodyLength > 0)
                {
                    int count = local.Read(buffer, 0, Math.Min(bodyLength, buffer.Length));
                    // If the client closes in mid-body, the upstream call is aborted and no local
                    // response is written.
                    if (count == 0) { remote.Abort(); return; }
                    output.Write(buffer, 0, count);
                    bodyLength -= count;
                }
            }
        }
        HttpWebResponse response;
        // GetResponse throws for 4xx and 5xx, so the response attached to the exception is used to
        // relay those statuses. Timeouts and connection failures carry no response, are rethrown,
        // and become 502 in the outer catch.
        try { response = (HttpWebResponse)remote.GetResponse(); }
        catch (WebException exception)
        {
            response = exception.Response as HttpWebResponse;
            if (response == null) throw;
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            if (status == 204)
            {
                Respond(local, 204, "application/json", new byte[0]);
                return;
            }
            // A non-JSON reply keeps its status when that status is 4xx or 5xx. Any other non-JSON
            // reply, including 2xx and 3xx, becomes 502.
            if (!response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                RespondJson(local, status >= 400 && status < 600 ? status : 502,
                    new { message = "The shared Daldetra service did not return the expected response." });
                return;
            }
            using (var responseStream = response.GetResponseStream())
            using (var bodyStream = new MemoryStream())
            {
                var buffer = new byte[8192];
                int count;
                while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // An upstream body over 8 MiB throws an IOException, which passes the
                    // WebException catch and ends in Handle's catch, closing the connection with
                    // no reply.
                    if (bodyStream.Length + count > 8 * 1024 * 1024) throw new IOException();
                    bodyStream.Write(buffer, 0, count);
                }
                // The upstream status code passes through unchanged, while Respond gives a reason
                // phrase of "OK" only for 200.
                Respond(local, status, "application/json; charset=utf-8", bodyStream.ToArray());
            }
        }
        } catch (WebException) {
            RespondJson(local, 502, new { message = "The shared Daldetra service could not be reached. Try again shortly." });
        } finally { relaySlots.Release(); }
    }

    /// <summary>
    /// Covers the extensions that Handle's routes allow. ".jpg" and ".jpeg" both fall through to
    /// the image/jpeg default.
    /// </summary>
    private static string Mime(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".html": return "text/html; charset=utf-8";
            case ".js": return "text/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".json": return "application/json; charset=utf-8";
            case ".png": return "image/png";
            case ".webp": return "image/webp";
            case ".woff2": return "font/woff2";
            case ".pdf": return "application/pdf";
            default: return "image/jpeg";
        }
    }

    /// <summary>
    /// Each connection serves exactly one request, hence Connection: close. The reason phrase is
    /// "Error" for every code except 200, including 204.
    /// </summary>
    private static void Respond(Stream stream, int code, string type, byte[] body,
        bool cache = false)
    {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code +
            (code == 200 ? " OK" : " Error") +
            "\r\nConnection: close\r\nX-Content-Type-Options: nosniff" +
            "\r\nCross-Origin-Resource-Policy: same-origin" +
            "\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer" +
            "\r\nCache-Control: " + (cache ? "private, max-age=3600" : "no-store") +
            "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    private static void RespondJson(Stream output, int status, object value)
    {
        Respond(output, status, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
    }

    /// <summary>
    /// Returns null for the JSON literal null and throws ArgumentException for malformed text, and
    /// callers check for both.
    /// </summary>
    private static Dictionary<string, object> Deserialize(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    /// <summary>
    /// Both a missing key and a non-string value give "", so callers test for an empty result.
    /// </summary>
    private static string Value(Dictionary<string, object> data, string key)
    {
        object value;
        if (!data.TryGetValue(key, out value)) return "";
        return value as string ?? "";
    }

    /// <summary>
    /// Only a literal boolean true counts. A missing key or the string "true" means notifications
    /// are off.
    /// </summary>
    private static bool Enabled(Dictionary<string, object> data)
    {
        object value;
        return data.TryGetValue("notifications", out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// On first run, with no file yet, notifications start on, since is set to now so older
    /// announcements are skipped, and the seen list starts empty. An unreadable or malformed file
    /// gives an empty dictionary, which means notifications off and no since date.
    /// </summary>
    private Dictionary<string, object> LoadSettings()
    {
        try
        {
            if (!File.Exists(settingsPath))
                return new Dictionary<string, object> { { "notifications", true },
                    { "since", DateTime.UtcNow.ToString("o") }, { "seen", "" } };
            return Deserialize(File.ReadAllText(settingsPath)) ?? new Dictionary<string, object>();
        }
        catch (IOException) { return new Dictionary<string, object>(); }
        catch (ArgumentException) { return new Dictionary<string, object>(); }
    }

    private void SaveSettings()
    {
        // Writes a temporary file and then swaps it in, so the preferences file is replaced whole.
        // File.Replace needs an existing target, hence the Move on first save. Callers hold
        // settingsLock while settings is serialized.
        string temp = settingsPath + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(settings));
        if (File.Exists(settingsPath)) File.Replace(temp, settingsPath, null);
        else File.Move(temp, settingsPath);
    }

    /// <summary>
    /// Acts only when the notifications flag changes, and ignores every other field in next, so
    /// posting the same flag still returns 200. A change rebuilds settings, resetting since to now
    /// and clearing seen and releaseSeen, so turning notifications back on does not replay old
    /// notices.
    /// </summary>
    private void UpdateSettings(Dictionary<string, object> next)
    {
        if (next == null) throw new ArgumentException();
        lock (settingsLock)
        {
            if (Enabled(settings) != Enabled(next))
            {
                var previous = settings;
                settings = new Dictionary<string, object> {
                    { "origin", service.GetLeftPart(UriPartial.Authority) },
                    { "notifications", Enabled(next) },
                    { "since", DateTime.UtcNow.ToString("o") },
                    { "seen", "" }
                };
                // If saving fails, the previous settings are restored before the exception
                // propagates, so memory and disk stay in step.
                try { SaveSettings(); } catch { settings = previous; throw; }
                revision++;
                // Aborting makes a blocked GetResponse throw WebException, which Announcements
                // swallows before it starts a new pass.
                if (announcementRequest != null) announcementRequest.Abort();
            }
        }
    }

    /// <summary>
    /// Each pass snapshots the flag and revision, fetches announcements and then the release file,
    /// and waits 40 seconds when enabled or 1 second when disabled. The wait breaks early on a
    /// revision change, so turning notifications on starts a poll within about a second.
    /// </summary>
    private void Announcements()
    {
        while (!stopping)
        {
            bool enabled; int revisionAtRequest;
            lock (settingsLock)
            {
                enabled = Enabled(settings);
                revisionAtRequest = revision;
            }
            if (enabled)
            {
                // ReadRelease runs in a finally, so it still runs after a failed announcement
                // fetch. If both throw, the later exception is the one caught.
                try { try { ReadAnnouncements(revisionAtRequest); } finally { ReadRelease(revisionAtRequest); } }
                catch (WebException) { }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            for (int i = 0; i < (enabled ? 40 : 1) && !stopping; i++)
            {
                lock (settingsLock) { if (revisionAtRequest != revision) break; }
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Reads at most 4096 characters. When the 4097-character buffer fills, the file is treated as
    /// oversized and ignored.
    /// </summary>
    private void ReadRelease(int revisionAtRequest)
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(DownloadsPage, "releases.json"));
        request.AllowAutoRedirect = false;
        request.Timeout = 5000;
        request.ReadWriteTimeout = 5000;
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            var buffer = new char[4097];
            int length = reader.ReadBlock(buffer, 0, buffer.Length);
            if (length == buffer.Length) return;
            var release = Deserialize(new string(buffer, 0, length));
            Version available;
            // The "windows" version must be strictly newer than the installed one, so "1.3.4"
            // passes while "1.3.3" and "1.3" do not.
            if (release == null || !Version.TryParse(Value(release, "windows"), out available) ||
                available.CompareTo(InstalledVersion) <= 0) return;
            lock (settingsLock)
            {
                // Records releaseSeen before the balloon is queued so each version is announced
                // once. Doing it under the lock lets a toggle in between cancel the notice.
                if (revisionAtRequest != revision || stopping ||
                    Value(settings, "releaseSeen") == available.ToString()) return;
                settings["releaseSeen"] = available.ToString();
                SaveSettings();
            }
            // The balloon must be shown on the UI thread. Revision and stopping are checked again
            // because a toggle or exit may happen while the call is queued.
            ui.BeginInvoke((MethodInvoker)(() => {
                lock (settingsLock)
                {
                    if (revisionAtRequest != revision || stopping) return;
                    releaseBalloon = true;
                    tray.ShowBalloonTip(7000, "A new update is available",
                        "Download Daldetra Global " + available + " from the official website.",
                        ToolTipIcon.Info);
                }
            }));
        }
    }

    /// <summary>
    /// Registers the request under the lock so an abort can reach it. If the revision has already
    /// moved on, it returns before any network call.
    /// </summary>
    private void ReadAnnouncements(int revisionAtRequest)
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(service, "/v1/updates"));
        request.AllowAutoRedirect = false;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 15000;
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        request.Accept = "application/json";
        lock (settingsLock)
        {
            if (revisionAtRequest != revision || stopping) return;
            announcementRequest = request;
        }
        try
        {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                if (!response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return;
                var body = new StringBuilder();
                var buffer = new char[8192];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Gives up on the whole reply once it would exceed 2,097,152 characters.
                    if (body.Length + count > 2097152) return;
                    body.Append(buffer, 0, count);
                }
                var rows = new JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(body.ToString());
                // Walks the rows from last to first, and each row that passes ShowUpdate's checks
                // queues its own balloon.
                if (rows != null) for (int i = rows.Length - 1; i >= 0; i--) ShowUpdate(rows[i], revisionAtRequest);
            }
        }
        finally
        {
            lock (settingsLock) if (announcementRequest == request) announcementRequest = null;
        }
    }

    /// <summary>
    /// Shows a row only if its id and title are non-empty, isImportant is literally true, its date
    /// parses in the invariant culture, and that date is not before the stored since value.
    /// </summary>
    private void ShowUpdate(Dictionary<string, object> row, int revisionAtRequest)
    {
        if (row == null) return;
        string id = Value(row, "id"), title = Value(row, "title"), body = Value(row, "body");
        object important;
        DateTimeOffset created, since;
        if (id.Length == 0 || title.Length == 0 || !row.TryGetValue("isImportant", out important) ||
            !(important is bool) || !(bool)important ||
            !DateTimeOffset.TryParse(Value(row, "date"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out created)) return;
        lock (settingsLock)
        {
            if (revision != revisionAtRequest || stopping ||
                !DateTimeOffset.TryParse(Value(settings, "since"), out since) || created < since) return;
            // seen is a comma-joined list of shown ids. Each id is saved before its balloon is
            // queued, so it shows at most once until a toggle clears the list.
            var seen = new List<string>(Value(settings, "seen").Split(
                new[] {','}, StringSplitOptions.RemoveEmptyEntries));
            if (seen.Contains(id)) return;
            seen.Add(id);
            settings["seen"] = string.Join(",", seen);
            SaveSettings();
            if (!stopping) ui.BeginInvoke((MethodInvoker)(() => {
                lock (settingsLock) {
                    if (revisionAtRequest == revision && !stopping) {
                        releaseBalloon = false;
                        // Truncates the title to 63 characters and the body to 230. An empty body
                        // is replaced with a generic prompt.
                        tray.ShowBalloonTip(7000, title.Substring(0, Math.Min(title.Length, 63)),
                            body.Length == 0 ? "Open Daldetra Global to read the announcement."
                                             : body.Substring(0, Math.Min(body.Length, 230)),
                            ToolTipIcon.Info);
                    }
                }
            }));
        }
    }

    /// <summary>
    /// Runs on the UI thread. It sets stopping first so the background loops and queued callbacks
    /// bail out, aborts any poll in flight, then stops the listener so Accept exits, and finally
    /// disposes the tray and UI resources.
    /// </summary>
    protected override void ExitThreadCore()
    {
        stopping = true;
        lock (settingsLock) if (announcementRequest != null) announcementRequest.Abort();
        if (window != null) window.ShutDown();
        server.Stop();
        timer.Stop();
        tray.Visible = false;
        tray.Dispose();
        trayIcon.Dispose();
        timer.Dispose();
        openEvent.Dispose(); ui.Dispose();
        base.ExitThreadCore();
    }
}
