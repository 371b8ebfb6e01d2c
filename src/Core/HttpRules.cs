/*
 * Holds pure helpers for web requests: finding the access token in a header, the query string or a
 * cookie, checking that a path ends in a short ASCII id, and comparing a declared body length with
 * the size limit.
 */
using System;

namespace RuneChart.Core;

internal static class HttpRules
{
    /// <summary>Header that carries the access token.</summary>
    public const string TokenHeader = "X-RuneChart-Token";
    public const string OwnerHeader = "X-RuneChart-Owner";
    /// <summary>Cookie that carries the access token.</summary>
    public const string TokenCookie = "rc_token";
    /// <summary>Largest accepted request body in bytes.</summary>
    public const int MaxBodyBytes = 16 * 1024;

    /// <summary>
    /// Pulls the access token out of a request: the header wins, then the ?token= query
    /// parameter, then the cookie; all are percent-decoded and trimmed.
    /// </summary>
    public static string ExtractToken(string? query, string? header, string? cookieHeader)
    {
        // A header that is present and not blank is only trimmed here, not percent-decoded.
        if (!string.IsNullOrWhiteSpace(header))
            return header!.Trim();

        // Strips a leading ?. For ?a=1&token=ab%2Bc the token is ab+c, because a literal + turns
        // into a space before unescaping while %2B stays a plus.
        var fromQuery = FindPair(query?.TrimStart('?'), '&', "token");
        // An empty token value in the query falls through to the cookie.
        if (fromQuery.Length > 0)
            return fromQuery;

        return FindPair(cookieHeader, ';', TokenCookie);
    }

    /// <summary>
    /// Returns true when path is prefix plus a non-empty id of at most 64 ASCII letters and
    /// digits, storing the id in id.
    /// </summary>
    public static bool TryMatchId(string? path, string prefix, out string id)
    {
        id = string.Empty;
        if (path is null || !path.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        var rest = path.Substring(prefix.Length);
        // The id must be between 1 and 64 characters long.
        if (rest.Length == 0 || rest.Length > 64)
            return false;

        foreach (var c in rest)
        {
            // Explicit ranges keep letters and digits to ASCII, so accented letters and other
            // scripts fail.
            var letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
            var digit = c >= '0' && c <= '9';
            if (!letter && !digit)
                return false;
        }

        id = rest;
        return true;
    }

    /// <summary>True when a declared body length is larger than the server accepts.</summary>
    public static bool BodyTooLarge(long length) => length > MaxBodyBytes;

    // Finds name in a name=value list and percent-decodes the value, where both + and %20 are
    // spaces; returns empty on a malformed url-encoding.
    private static string FindPair(string? text, char separator, string name)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        foreach (var pair in text!.Split(separator))
        {
            var equals = pair.IndexOf('=');
            // Pairs without = or with an empty name are skipped. Names are trimmed and then
            // compared case-sensitively, so the space after ; in a cookie header does not matter.
            if (equals <= 0 || pair.Substring(0, equals).Trim() != name)
                continue;
            var value = pair.Substring(equals + 1).Trim();
            // The first pair with the matching name decides. If unescaping throws a
            // UriFormatException, the result is empty and later pairs are not examined.
            try { return Uri.UnescapeDataString(value.Replace('+', ' ')).Trim(); }
            catch (UriFormatException) { return string.Empty; }
        }

        return string.Empty;
    }
}
