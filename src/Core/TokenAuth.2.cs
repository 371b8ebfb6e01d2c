using System;
using System.Security.Cryptography;
using System.Text;

namespace RuneChart.Core
{
    internal sealed class TokenAuth
    {
        /// <summary>
        /// Only SHA-256 hashes of the tokens are kept. Null means the role is disabled.
        /// </summary>
        private readonly byte[] _admin;
        private readonly byte[] _player;

        public TokenAuth(string adminToken, string playerToken)
        {
            _admin = Hash(adminToken);
            _player = Hash(playerToken);
        }

        // Without a player token there is no shared view at all.
        public bool PlayerViewEnabled { get { return _player != null; } }

        // Maps a request token to its role.
        public Role Resolve(string token)
        {
            byte[] request = Hash(token);
            if (request == null)
                return Role.None;
            // Admin is checked first, so if both tokens are equal, the token grants admin.
            if (_admin != null && FixedTimeEquals(request, _admin))
                return Role.Admin;
            if (_player != null && FixedTimeEquals(request, _player))
                return Role.Player;
            return Role.None;
        }

        /// <summary>
        /// Whitespace around a token is ignored. Empty or blank input yields null, which never
        /// matches.
        /// </summary>
        private static byte[] Hash(string token)
        {
            string trimmed = (token ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return null;
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(trimmed));
        }

        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            // A length mismatch is folded into the result, so the loop always covers the shorter
            // array without an early exit.
            int difference = left.Length ^ right.Length;
            for (int index = 0; index < left.Length && index < right.Length; index++)
                difference |= left[index] ^ right[index];
            return difference == 0;
        }
    }
}
