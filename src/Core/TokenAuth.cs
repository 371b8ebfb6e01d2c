/*
 * Maps a presented token to Admin, Player or None by comparing SHA-256 hashes of the trimmed text
 * with hashes made once from the configured tokens. A blank configured token hashes to null, which
 * disables that role. Admin is checked first, so if both tokens were equal the result is Admin.
 */
using System.Security.Cryptography;
using System.Text;

namespace RuneChart.Core
{
    // Token from a request: admin, player (shared read only view) or nothing.
    internal sealed class TokenAuth
    {
        private readonly byte[] _admin;
        private readonly byte[] _player;

        public TokenAuth(string adminToken, string playerToken)
        {
            _admin = Hash(adminToken);
            _player = Hash(playerToken);
        }

        public bool PlayerViewEnabled => _player != null;

        public Role Resolve(string token)
        {
            byte[] given = Hash(token);
            if (given == null)
                return Role.None;
            if (_admin != null && FixedTimeEquals(given, _admin))
                return Role.Admin;
            if (_player != null && FixedTimeEquals(given, _player))
                return Role.Player;
            return Role.None;
        }

        private static byte[] Hash(string token)
        {
            string text = (token ?? string.Empty).Trim();
            if (text.Length == 0)
                return null;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Keeps comparing past a mismatch, so timing does not reveal where the inputs differ; here
        /// both inputs are 32-byte hashes.
        /// </summary>
        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            int diff = left.Length ^ right.Length;
            for (int i = 0; i < left.Length && i < right.Length; i++)
                diff |= left[i] ^ right[i];
            return diff == 0;
        }
    }
}
