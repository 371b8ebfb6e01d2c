/*
 * Serves a browser map over HTTP. Every request enters Handle, which adds response headers and
 * then sends /api/ paths to HandleApi and every other path to ServeAsset as an embedded file.
 * HandleApi resolves the caller's role from a token and gates the path through RouteAccess. It
 * then matches path and method in order, passing /api/admin/ paths to HandleAdmin and answering
 * 404 for anything else. Reads and writes of shared service data run under the service's Sync
 * lock, while body reading and response writing mostly happen outside it. Handlers report failure
 * by throwing HttpError, which Handle turns into a JSON error with that status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using RuneChart.Core;

namespace RuneChart.Server;

/// <summary>Translates HTTP requests into calls on <see cref="RuneChartService"/>.</summary>
internal sealed class Routes
{
    /// <summary>
    /// Prefix for the per-pin routes; an id follows it, as in /api/pins/abc for PUT or DELETE.
    /// </summary>
    private const string PinsPrefix = "/api/pins/";
    /// <summary>
    /// Keyed by extension with its leading dot, using the default case-sensitive comparer, so
    /// "logo.PNG" falls back to application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "application/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml",
    };

    private readonly RuneChartService _app;

    public Routes(RuneChartService app)
    {
        this._app = app;
    }

    public void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        try
        {
            // These headers are added before any handler writes, so they go out on every response,
            // error responses included.
            response.AddHeader("X-Content-Type-Options", "nosniff");
            response.AddHeader("Referrer-Policy", "no-referrer");
            // A request with no Url is treated as the root, which serves index.html.
            string path = request.Url?.AbsolutePath ?? "/";
            if (path.StartsWith("/api/", StringComparison.Ordinal))
            {
                // API responses are never cached; assets get their own Cache-Control in
                // ServeAsset.
                response.AddHeader("Cache-Control", "no-store");
                this.HandleApi(request, response, path);
            }
            else
            {
                ServeAsset(response, path);
            }
        }
        catch (HttpError error)
        {
            // The handler chooses both status and message, for example 413 with "Request body too
            // large.", and they are sent back as {"error": ...}.
            TryWriteJson(response, error.Status, new Dictionary<string, object> { ["error"] = error.Message });
        }
        catch (TimeoutException)
        {
            TryWriteJson(response, 503, new Dictionary<string, object> { ["error"] = "The game is busy. Try again." });
        }
        catch (Exception exception)
        {
            // Unexpected failures are logged in full, but the client only sees a generic message.
            Plugin.Log.LogError("Web request failed: " + exception);
            TryWriteJson(response, 500, new Dictionary<string, object> { ["error"] = "Internal error." });
        }
        finally
        {
            // Close runs on every path, success or error, and a failure here is swallowed so
            // nothing escapes into the thread-pool callback.
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // The client went away mid-response.
            }
        }
    }

    private void HandleApi(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        // The token may come from the query string, a header or a cookie; HttpRules.ExtractToken
        // chooses among them.
        string token = HttpRules.ExtractToken(request.Url?.Query, request.Headers[HttpRules.TokenHeader], request.Headers["Cookie"]);
        Role role = this._app.Auth.Resolve(token);
        // Every /api/ route is gated here; an excluded path is unreachable for its caller.
        if (!RouteAccess.Allows(role, path))
        {
            // The message separates a caller with no valid token (Role.None) from a caller whose
            // role does not reach this path.
            throw new HttpError(401, role == Role.None ? "Missing or wrong token." : "Admin token required.");
        }

        string method = request.HttpMethod.ToUpperInvariant();
        // Identifies the caller for pin ownership and for the state view; an absent header becomes
        // an empty string, never null.
        string owner = (request.Headers[HttpRules.OwnerHeader] ?? string.Empty).Trim();

        if (path == "/api/me" && method == "GET")
        {
            WriteJson(response, 200, new Dictionary<string, object> { ["role"] = RoleName(role) });
            return;
        }

        if (path == "/api/map.png" && method == "GET")
        {
            // Read once into a local, so the null check, the length and the write all use the same
            // array.
            byte[] png = this._app.Map.Png;
            if (png == null)
            {
                // Until the renderer has produced bytes, this route answers 503 rather than
                // sending an empty image.
                throw new HttpError(503, "The map is still being drawn.");
            }
            response.StatusCode = 200;
            response.ContentType = "image/png";
            response.ContentLength64 = png.Length;
            response.OutputStream.Write(png, 0, png.Length);
            return;
        }

        if (path == "/api/leaderboard" && method == "GET")
        {
            List<object> board;
            // The permission check and the board copy happen inside one lock, so an admin settings
            // change cannot land between them.
            lock (this._app.Sync)
            {
                if (!RouteAccess.LeaderboardAllowed(role, this._app.Settings))
                {
                    throw new HttpError(403, "The leaderboard is switched off for players.");
                }
                board = this._app.Stats.Board();
            }
            WriteJson(response, 200, new Dictionary<string, object> { ["players"] = board });
            return;
        }

        if (path == "/api/heatmap" && method == "GET")
        {
            Dictionary<string, object> body;
            lock (this._app.Sync)
            {
                if (!RouteAccess.HeatmapAllowed(role, this._app.Settings))
                {
                    throw new HttpError(403, "The heatmap is switched off for players.");
                }
                int maxHours = this._app.Config.HeatmapKeepDays.Value * 24;
                int hours = int.TryParse(request.QueryString["hours"], out int parsed) ? parsed : 24;
                // Example: with HeatmapKeepDays 7, maxHours is 168. hours=48 queries nowHour-47
                // through nowHour (48 hourly buckets), hours=0 is raised to 1, hours=500 is
                // lowered to 168, and a missing or non-numeric value defaults to 24. If maxHours
                // is 0, the result is still 1.
                hours = Math.Max(1, Math.Min(maxHours, hours));
                string player = request.QueryString["player"];
                long nowHour = HeatmapStore.HourOf(DateTimeOffset.UtcNow);
                // A blank player filter is passed as null; any other name is trimmed first.
                body = this._app.Heatmap.Query(string.IsNullOrWhiteSpace(player) ? null : player.Trim(), nowHour - hours + 1, nowHour);
            }
            WriteJson(response, 200, body);
            return;
        }

        if (path == "/api/locations" && method == "GET")
        {
            Dictionary<string, object> body;
            lock (this._app.Sync)
            {
                body = LocationsJson.Build(role, this._app.Settings, this._app.Locations);
            }
            WriteJson(response, 200, body);
            return;
        }

        if (path == "/api/state" && method == "GET")
        {
            Dictionary<string, object> body;
            lock (this._app.Sync)
            {
                body = StateJson.Build(role, this._app.Settings, this._app.State, this._app.Pins, owner, this._app.GamePins.All());
            }
            WriteJson(response, 200, body);
            return;
        }

        // One permission check covers every pin write and runs before any body is read, so a
        // refused request gets 403 without its body being parsed.
        if ((path == "/api/pins" && method == "POST") || (path.StartsWith(PinsPrefix, StringComparison.Ordinal) && (method == "PUT" || method == "DELETE")))
        {
            bool allowed;
            lock (this._app.Sync)
            {
                allowed = RouteAccess.PinWritesAllowed(role, this._app.Settings);
            }
            if (!allowed)
            {
                throw new HttpError(403, "Pins are switched off for players.");
            }
        }

        if (path == "/api/pins" && method == "POST")
        {
            Dictionary<string, object> body = ReadBody(request);
            Pin pin;
            lock (this._app.Sync)
            {
                try
                {
                    // Only a JSON true sets adminOnly; a string "true" or the number 1 leaves it
                    // false. Number throws 400 for a bad x or z before the store is touched, and a
                    // missing label or icon becomes an empty string.
                    pin = this._app.Pins.Add(Number(body, "x"), Number(body, "z"), Text(body, "label"), Text(body, "icon"), body.TryGetValue("adminOnly", out object? adminOnly) && adminOnly is true, owner, role);
                }
                catch (InvalidOperationException exception)
                {
                    // The store reports a conflict as InvalidOperationException, and its message
                    // goes back with 409.
                    throw new HttpError(409, exception.Message);
                }
                // Saving inside the lock writes the store exactly as it stands right after this
                // change.
                this._app.SavePins();
            }
            WriteJson(response, 201, new Dictionary<string, object> { ["id"] = pin.Id });
            return;
        }

        // This branch serves PUT and DELETE on /api/pins/{id}: a PUT carries a body and a DELETE
        // does not.
        if (HttpRules.TryMatchId(path, PinsPrefix, out string? pinId) && (method == "PUT" || method == "DELETE"))
        {
            Dictionary<string, object>? body = method == "PUT" ? ReadBody(request) : null;
            bool applied;
            lock (this._app.Sync)
            {
                // A non-null body marks a PUT. Ownership is judged by the store, which returns
                // false when the change is refused.
                applied = body != null ? this._app.Pins.TryUpdate(pinId!, Text(body, "label"), Text(body, "icon"), owner, role) : this._app.Pins.TryDelete(pinId!, owner, role);
                if (applied)
                {
                    this._app.SavePins();
                }
            }
            if (!applied)
            {
                // A missing pin and someone else's pin give the same 403, so the response does not
                // reveal which case applied.
                throw new HttpError(403, "This pin does not exist or is not yours.");
            }
            WriteJson(response, 200, new Dictionary<string, object> { ["ok"] = true });
            return;
        }

        // Admin paths reach this point only after RouteAccess.Allows has passed them for this
        // role.
        if (path.StartsWith("/api/admin/", StringComparison.Ordinal))
        {
            this.HandleAdmin(request, response, path, method);
            return;
        }

        throw new HttpError(404, "Not found.");
    }

    private void HandleAdmin(HttpListenerRequest request, HttpListenerResponse response, string path, string method)
    {
        if (path == "/api/admin/settings" && method == "GET")
        {
            lock (this._app.Sync)
            {
                // Serialized and written while the lock is held, so a concurrent settings PUT
                // cannot change the values mid-write.
                WriteJson(response, 200, this._app.Settings.ToJson());
            }
            return;
        }

        if (path == "/api/admin/settings" && method == "PUT")
        {
            Dictionary<string, object> body = ReadBody(request);
            Dictionary<string, object> applied;
            lock (this._app.Sync)
            {
                // Apply, save and re-read all happen under one lock, so the JSON returned is
                // exactly what was saved.
                this._app.Settings.Apply(body);
                this._app.SaveSettings();
                applied = this._app.Settings.ToJson();
            }
            WriteJson(response, 200, applied);
            return;
        }

        if (path == "/api/admin/items" && method == "GET")
        {
            WriteJson(response, 200, this._app.Give.Items());
            return;
        }

        if (path == "/api/admin/console" && method == "POST")
        {
            // A missing or non-string command is run as an empty string.
            string command = ReadBody(request).TryGetValue("command", out object? raw) && raw is string text ? text : string.Empty;
            (bool ok, string output) = this._app.Console.Run(command);
            WriteJson(response, 200, new Dictionary<string, object> { ["ok"] = ok, ["output"] = output });
            return;
        }

        if (path == "/api/admin/log" && method == "GET")
        {
            List<object> entries;
            lock (this._app.Sync)
            {
                entries = this._app.Console.Recent();
            }
            WriteJson(response, 200, new Dictionary<string, object> { ["entries"] = entries });
            return;
        }

        if (path == "/api/admin/give" && method == "POST")
        {
            (int status, Dictionary<string, object> body) = this._app.Give.Give(ReadBody(request));
            // The give service chooses the status code as well as the body.
            WriteJson(response, status, body);
            return;
        }

        throw new HttpError(404, "Not found.");
    }

    private static void ServeAsset(HttpListenerResponse response, string path)
    {
        // "/" maps to index.html and "/app.js" maps to "app.js".
        string name = path == "/" ? "index.html" : path.TrimStart('/');
        // Embedded names never contain separators.
        foreach (char c in name)
        {
            // Only letters, digits, '.', '-' and '_' pass, so "/css/site.css" is a 404 because it
            // contains '/'; assets are looked up flat under the "web/" resource prefix.
            if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_')
            {
                throw new HttpError(404, "Not found.");
            }
        }
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("web/" + name);
        // No embedded resource matches this name.
        if (stream == null)
        {
            throw new HttpError(404, "Not found.");
        }
        string extension = Path.GetExtension(name);
        response.StatusCode = 200;
        response.ContentType = ContentTypes.TryGetValue(extension, out string? type) ? type : "application/octet-stream";
        // HTML is revalidated on every load, while other assets may be cached for 300 seconds.
        response.AddHeader("Cache-Control", extension == ".html" ? "no-cache" : "max-age=300");
        response.ContentLength64 = stream.Length;
        stream.CopyTo(response.OutputStream);
    }

    private static Dictionary<string, object> ReadBody(HttpListenerRequest request)
    {
        // The declared length is checked first, so an oversized body is refused before any bytes
        // are read.
        if (HttpRules.BodyTooLarge(request.ContentLength64))
        {
            throw new HttpError(413, "Request body too large.");
        }
        // Read through the cap, so a chunked upload (no Content-Length) cannot run away.
        byte[] bytes = new byte[HttpRules.MaxBodyBytes + 1];
        int length = 0;
        int read;
        // The buffer is one byte larger than MaxBodyBytes. Once it is full, Read is asked for zero
        // bytes, returns 0 and the loop ends.
        while ((read = request.InputStream.Read(bytes, length, bytes.Length - length)) > 0)
        {
            length += read;
            if (HttpRules.BodyTooLarge(length))
            {
                throw new HttpError(413, "Request body too large.");
            }
        }
        try
        {
            // Valid JSON that is not an object, such as [1,2] or 5, falls through to the 400
            // below, just like a parse failure.
            if (Json.Parse(Encoding.UTF8.GetString(bytes, 0, length)) is Dictionary<string, object> body)
            {
                return body;
            }
        }
        catch (FormatException)
        {
            // Reported as a bad request below.
        }
        throw new HttpError(400, "Body must be a JSON object.");
    }

    private static float Number(Dictionary<string, object> body, string key)
    {
        // Accepts only a value parsed as a double with magnitude at most 21000. NaN is refused,
        // infinities fail the bound, and 21000.5 gives a 400.
        if (body.TryGetValue(key, out object? value) && value is double d && !double.IsNaN(d) && Math.Abs(d) <= 21000)
        {
            return (float)d;
        }
        throw new HttpError(400, "'" + key + "' must be a map coordinate.");
    }

    private static string Text(Dictionary<string, object> body, string key)
    {
        // A missing or non-string value becomes "", so a label sent as 42 is read as empty.
        return body.TryGetValue(key, out object? value) && value is string text ? text : string.Empty;
    }

    private static string RoleName(Role role)
    {
        // Every role other than Admin reports as "player".
        return role == Role.Admin ? "admin" : "player";
    }

    private static void WriteJson(HttpListenerResponse response, int status, object body)
    {
        // ContentLength64 is the UTF-8 byte count, not the character count; "é" counts as two
        // bytes.
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(body));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static void TryWriteJson(HttpListenerResponse response, int status, object body)
    {
        try
        {
            // Called from error handlers, where the response may already be partly sent and a
            // further write can throw.
            WriteJson(response, status, body);
        }
        catch (Exception)
        {
            // The response stream is unusable; nothing more to send.
        }
    }

    /// <summary>Carries an HTTP status out of a handler up to <see cref="Handle"/>.</summary>
    private sealed class HttpError : Exception
    {
        /// <summary>
        /// The message becomes the "error" text of the JSON reply, and Status becomes its HTTP
        /// status.
        /// </summary>
        public HttpError(int status, string message)
            : base(message)
        {
            this.Status = status;
        }

        public int Status { get; }
    }
}
