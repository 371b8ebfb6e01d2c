/*
 * Runs an HttpListener whose accept loop sits on a background thread and queues each request on
 * the thread pool for Routes.Handle. Start tries the configured host first and then the "*"
 * wildcard, and it starts no thread if neither binds. Dispose clears the listener field before
 * closing it, so the loop can tell shutdown apart from a failed accept.
 */
using System;
using System.Net;
using System.Threading;

namespace RuneChart.Server;

/// <summary>A small HTTP/1.1 listener that hands each request to the thread pool.</summary>
internal sealed class WebServer : IDisposable
{
    private readonly string _bindIp;
    private readonly int _port;
    private readonly Routes _routes;
    private HttpListener? _listener;
    private Thread? _thread;

    public WebServer(string bindIp, int port, Routes routes)
    {
        this._bindIp = bindIp;
        this._port = port;
        this._routes = routes;
    }

    public void Start()
    {
        string host = this._bindIp == "0.0.0.0" || this._bindIp.Length == 0 ? "+" : this._bindIp;
        foreach (string candidate in new[] { host, "*" })
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", candidate, this._port));
            try
            {
                listener.Start();
                this._listener = listener;
                Plugin.Log.LogInfo(string.Format("Web map listening on port {0}.", this._port));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(string.Format("Web map could not listen on {0}:{1}: {2}", candidate, this._port, exception.Message));
                listener.Close();
                continue;
            }
            // Stops at the first prefix that starts successfully.
            break;
        }

        if (this._listener == null)
        {
            // No listener could bind, so the web map stays off; each failure has already been
            // logged.
            return;
        }
        this._thread = new Thread(this.Loop) { IsBackground = true, Name = "RuneChart web" };
        this._thread.Start();
    }

    public void Dispose()
    {
        HttpListener? listener = this._listener;
        // Cleared before Close, so Loop sees null when GetContext throws and exits.
        this._listener = null;
        try
        {
            listener?.Close();
        }
        catch (Exception)
        {
            // Already closed.
        }
    }

    /// <summary>Each request runs on a pool thread, so a slow request never stalls the listener.</summary>
    private void Loop()
    {
        while (true)
        {
            HttpListener? listener = this._listener;
            if (listener == null || !listener.IsListening)
            {
                return;
            }
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                // Closed underneath us during shutdown.
                if (this._listener == null)
                {
                    return;
                }
                continue;
            }
            // context is declared inside the loop, so each queued callback captures its own
            // request.
            ThreadPool.QueueUserWorkItem(_ => this._routes.Handle(context));
        }
    }
}
