/*
 * Decides from a request path and a resolved role whether a request may proceed. Role.None is
 * always refused, admin paths need Admin, and each feature check admits Admin always and Player
 * only when the matching ViewSettings switch is on.
 */
namespace RuneChart.Core
{
    // The role and setting check of a request path. Server only: the role comes from the request token.
    internal static class RouteAccess
    {
        public static Role Required(string path)
        {
            // Ordinal prefix match, so /api/adminx also needs Admin; a null path needs only
            // Player.
            return (path ?? string.Empty).StartsWith("/api/admin", System.StringComparison.Ordinal) ? Role.Admin : Role.Player;
        }

        public static bool Allows(Role role, string path)
        {
            if (role == Role.None)
                return false;
            return Required(path) != Role.Admin || role == Role.Admin;
        }

        public static bool PinWritesAllowed(Role role, ViewSettings settings)
        {
            return role == Role.Admin || (role == Role.Player && settings.Pins);
        }

        public static bool HeatmapAllowed(Role role, ViewSettings settings)
        {
            return role == Role.Admin || (role == Role.Player && settings.Heatmap);
        }

        public static bool LeaderboardAllowed(Role role, ViewSettings settings)
        {
            return role == Role.Admin || (role == Role.Player && settings.Leaderboard);
        }
    }
}
