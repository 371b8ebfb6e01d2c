/*
 * Keeps browser-created pins in memory, decides who may see, add, change or delete them, and
 * converts the list to and from JSON. Role sets visibility and rights. Ownership is shown by
 * giving a secret whose SHA-256 hex matches the stored hash, so only the hash is kept. Add,
 * TryUpdate and Load all pass labels and icons through the same cleaning. Save and Load use the
 * same field names, so a saved string reloads into equal pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RuneChart.Core
{
    // A map pin created from the browser. Players may add their own pins and remove
    // pins they own; only an admin can hide a pin from regular players (AdminOnly).
    internal sealed class Pin
    {
        public string Id { get; set; } = string.Empty;
        public float X { get; set; }
        public float Z { get; set; }
        public string Label { get; set; } = string.Empty;
        public string Icon { get; set; } = "flag";
        public bool AdminOnly { get; set; }
        // SHA256 of the browser's owner secret.
        public string OwnerHash { get; set; } = string.Empty;
        /// <summary>
        /// Unix seconds, set when Add creates the pin.
        /// </summary>
        public long CreatedUtc { get; set; }
    }

    internal sealed class PinStore
    {
        /// <summary>
        /// CleanIcon checks this list exactly and case-sensitively; any other value becomes "flag",
        /// the first entry.
        /// </summary>
        public static readonly string[] Icons = { "flag", "house", "tent", "skull", "star", "ore" };

        /// <summary>
        /// Add throws once this many pins exist, while Load drops the extra entries silently.
        /// </summary>
        public const int MaxPins = 500;
        public const int MaxLabelLength = 60;

        private readonly List<Pin> _pins = new List<Pin>();

        /// <summary>
        /// Admins see every pin and players see pins that are not AdminOnly. Any other role gets an
        /// empty list. The list is new, but it holds the stored Pin objects themselves.
        /// </summary>
        public IReadOnlyList<Pin> VisibleTo(Role role)
        {
            var visible = new List<Pin>(_pins.Count);
            foreach (Pin pin in _pins)
            {
                if (role == Role.Admin || (role == Role.Player && !pin.AdminOnly))
                    visible.Add(pin);
            }
            return visible;
        }

        /// <summary>
        /// An empty secret never proves ownership, and stored hashes compare as lowercase hex.
        /// </summary>
        public bool IsOwner(Pin pin, string ownerSecret)
        {
            return ownerSecret.Length > 0 && pin.OwnerHash == HashSecret(ownerSecret);
        }

        /// <summary>
        /// AdminOnly is kept only when an admin adds the pin. An empty secret stores an empty
        /// OwnerHash, which IsOwner can never match, so after that only an admin can change the
        /// pin.
        /// </summary>
        public Pin Add(float x, float z, string label, string icon, bool adminOnly, string ownerSecret, Role role)
        {
            if (role == Role.None)
                throw new UnauthorizedAccessException();
            if (_pins.Count >= MaxPins)
                throw new InvalidOperationException($"At most {MaxPins} pins.");
            var pin = new Pin
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                X = x,
                Z = z,
                Label = CleanLabel(label),
                Icon = CleanIcon(icon),
                AdminOnly = adminOnly && role == Role.Admin,
                OwnerHash = HashSecret(ownerSecret),
                CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            _pins.Add(pin);
            return pin;
        }

        /// <summary>
        /// Returns false for an unknown id or missing rights. Label and icon are both replaced, so
        /// an unknown or missing icon resets to "flag".
        /// </summary>
        public bool TryUpdate(string id, string label, string icon, string ownerSecret, Role role)
        {
            Pin pin = Find(id);
            if (pin == null || !MayChange(pin, ownerSecret, role))
                return false;
            pin.Label = CleanLabel(label);
            pin.Icon = CleanIcon(icon);
            return true;
        }

        public bool TryDelete(string id, string ownerSecret, Role role)
        {
            Pin pin = Find(id);
            if (pin == null || !MayChange(pin, ownerSecret, role))
                return false;
            _pins.Remove(pin);
            return true;
        }

        /// <summary>
        /// The version field and key names are the ones Load reads back.
        /// </summary>
        public string Save()
        {
            var list = new List<object>(_pins.Count);
            foreach (Pin pin in _pins)
            {
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = pin.Id,
                    ["x"] = pin.X,
                    ["z"] = pin.Z,
                    ["label"] = pin.Label,
                    ["icon"] = pin.Icon,
                    ["adminOnly"] = pin.AdminOnly,
                    ["owner"] = pin.OwnerHash,
                    ["created"] = pin.CreatedUtc,
                });
            }
            return Json.Write(new Dictionary<string, object> { ["version"] = 1, ["pins"] = list });
        }

        public void Load(string json)
        {
            // The list is cleared before parsing, so input that does not parse, or has no "pins"
            // array, leaves the store empty.
            _pins.Clear();
            var root = Json.Parse(json) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("pins", out object value) || !(value is List<object> items))
                return;
            foreach (object item in items)
            {
                if (!(item is Dictionary<string, object> entry) || _pins.Count >= MaxPins)
                    continue;
                var pin = new Pin
                {
                    Id = GetString(entry, "id"),
                    X = (float)GetNumber(entry, "x"),
                    Z = (float)GetNumber(entry, "z"),
                    Label = CleanLabel(GetString(entry, "label")),
                    Icon = CleanIcon(GetString(entry, "icon")),
                    AdminOnly = entry.TryGetValue("adminOnly", out object pinAdminOnly) && pinAdminOnly is true,
                    OwnerHash = GetString(entry, "owner"),
                    CreatedUtc = (long)GetNumber(entry, "created"),
                };
                _pins.Add(pin);
            }
        }

        private Pin Find(string id)
        {
            foreach (Pin pin in _pins)
            {
                if (pin.Id == id)
                    return pin;
            }
            return null;
        }

        private bool MayChange(Pin pin, string ownerSecret, Role role)
        {
            // A player cannot change an AdminOnly pin, even one they own.
            return role == Role.Admin || (role == Role.Player && !pin.AdminOnly && IsOwner(pin, ownerSecret));
        }

        private static string CleanLabel(string label)
        {
            // Trims first, then drops control characters, then cuts to 60. For example, "
            // Camp\tNorth " becomes "CampNorth".
            string text = (label ?? string.Empty).Trim();
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsControl(c))
                    builder.Append(c);
            }
            text = builder.ToString();
            return text.Length > MaxLabelLength ? text.Substring(0, MaxLabelLength) : text;
        }

        private static string CleanIcon(string icon)
        {
            return Array.IndexOf(Icons, icon) >= 0 ? icon : Icons[0];
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters; a null or empty secret
        /// returns empty.
        /// </summary>
        private static string HashSecret(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out object value) && value is string text ? text : string.Empty;
        }

        private static double GetNumber(Dictionary<string, object> map, string key)
        {
            // Only values the parser returned as double are read; a missing key or any other type
            // gives 0.
            return map.TryGetValue(key, out object value) && value is double number ? number : 0;
        }
    }
}
