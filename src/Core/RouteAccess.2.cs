using System;

namespace RuneChart.Core
{
    internal static class RouteAccess
    {
        public static Role Required(string path)
        {
            // An ordinal, case-sensitive prefix match. Every other path needs only a player role.
            return (path ?? string.Empty).StartsWith("/api/admin", StringComparison.Ordinal) ? Role.Admin : Role.Player;
        }

        public static bool Allows(Role role, string path)
        {
            Role required = Required(path);
            // Role.None is never allowed, not even on player routes.
            return role != Role.None && (required != Role.Admin || role == Role.Admin);
        }

        // Players may write pins only while pins are shared with them.
        public static bool PinWritesAllowed(Role role, ViewSettings settings)
        {
            return role == Role.Admin || (role == Role.Player && settings.Pins);
        }
    }
}
