namespace RoR2ItemSync.Dump
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using RoR2;
    using RoR2.ContentManagement;

    /// <summary>
    /// Distinguishes base-game content from modded content and resolves the mod that owns each
    /// ItemDef / EquipmentDef. The indices are rebuilt from the loaded content packs by Refresh().
    /// </summary>
    internal static class ContentFilter
    {
        // Requires exact `.` before the suffix so an ID like "RoR2.BaseContentXxx" doesn't false-positive.
        private static readonly Regex GamePackId = new Regex(@"^RoR2\.(BaseContent|Junk|DLC\d+)$");
        /// <summary>
        /// Defs from packs whose identifier matches GamePackId go into these sets. Defs from any
        /// other pack map to that pack's identifier.
        /// </summary>
        private static readonly HashSet<ItemDef> _vanillaItemDefs = new HashSet<ItemDef>();
        private static readonly HashSet<EquipmentDef> _vanillaEquipmentDefs = new HashSet<EquipmentDef>();
        private static readonly Dictionary<ItemDef, string> _itemDefToPackId = new Dictionary<ItemDef, string>();
        private static readonly Dictionary<EquipmentDef, string> _equipmentDefToPackId = new Dictionary<EquipmentDef, string>();

        public static void Refresh()
        {
            // Rebuilt wholly on each call, so defs from packs no longer loaded drop out.
            _vanillaItemDefs.Clear();
            _vanillaEquipmentDefs.Clear();
            _itemDefToPackId.Clear();
            _equipmentDefToPackId.Clear();
            foreach (var pack in ContentManager.allLoadedContentPacks)
            {
                // A pack with a null identifier counts as modded but maps to null, so its defs
                // resolve to "Unknown".
                var isGamePack = pack.identifier != null && GamePackId.IsMatch(pack.identifier);
                foreach (var d in pack.itemDefs)
                {
                    if (d == null) continue;
                    if (isGamePack) _vanillaItemDefs.Add(d);
                    else _itemDefToPackId[d] = pack.identifier;
                }
                foreach (var d in pack.equipmentDefs)
                {
                    if (d == null) continue;
                    if (isGamePack) _vanillaEquipmentDefs.Add(d);
                    else _equipmentDefToPackId[d] = pack.identifier;
                }
            }
        }

        // An empty HashSet returns false for both, so calling without Refresh() is safe.
        public static bool IsVanilla(ItemDef? def) => def != null && _vanillaItemDefs.Contains(def);
        public static bool IsVanilla(EquipmentDef? def) => def != null && _vanillaEquipmentDefs.Contains(def);

        public static string? GetPackId(ItemDef? def)
        {
            if (def == null) return null;
            // Also returns null for base-game defs.
            return _itemDefToPackId.TryGetValue(def, out var id) ? id : null;
        }

        public static string? GetPackId(EquipmentDef? def)
        {
            if (def == null) return null;
            return _equipmentDefToPackId.TryGetValue(def, out var id) ? id : null;
        }

        /// <summary>
        /// Returns a (DisplayName, Namespace) tuple for the mod that owns the given ItemDef.
        /// Falls back to (Unknown, unknown) if the def isn't in any modded content pack,
        /// which catches both base-game content and defs created at runtime.
        /// </summary>
        public static (string name, string ns) GetSourceMod(ItemDef? def)
        {
            var packId = GetPackId(def);
            return packId != null ? BuildAttribution(packId) : ("Unknown", "unknown");
        }

        public static (string name, string ns) GetSourceMod(EquipmentDef? def)
        {
            var packId = GetPackId(def);
            return packId != null ? BuildAttribution(packId) : ("Unknown", "unknown");
        }

        /// <summary>
        /// Resolves a RoR2 localization key through the exposed localization service.
        /// Returns empty string if the key is unknown to the game.
        /// </summary>
        public static string ResolveToken(string? token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            var resolved = Language.GetString(token);
            // A result identical to the token is treated as unresolved and returns empty.
            return resolved == token ? "" : resolved;
        }

        private static (string name, string ns) BuildAttribution(string packIdentifier)
        {
            // Extract the mod's display name from the pack identifier (e.g. "ShareSuite" from
            // "com.Author.ShareSuite").
            var name = packIdentifier;
            // "com.Author.ShareSuite" gives "ShareSuite". A trailing dot keeps the whole
            // identifier, and a name of exactly "Content" is kept because the suffix is stripped
            // only from longer names.
            var lastDot = packIdentifier.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < packIdentifier.Length - 1)
                name = packIdentifier.Substring(lastDot + 1);
            // Common mod convention: "ModContent" → "Mod". Drop a "Content" suffix.
            if (name.Length > "Content".Length && name.EndsWith("Content"))
                name = name.Substring(0, name.Length - "Content".Length);

            // Split PascalCase into space-separated words ("ShareSuite" → "Share Suite",
            // "ZetAspects" → "Zet Aspects") then snake_case the namespace.
            var prettyName = SplitCamelCase(name);
            var ns = ToSnakeCase(name);
            if (string.IsNullOrEmpty(prettyName)) prettyName = packIdentifier;
            if (string.IsNullOrEmpty(ns)) ns = packIdentifier.ToLowerInvariant();
            return (prettyName, ns);
        }

        // "ShareSuite" → "Share Suite", "ZetAspects" → "Zet Aspects".
        // Simple per-character heuristic: insert a space before any uppercase letter that's
        // either preceded by a lowercase letter, or followed by a lowercase letter (catches
        // runs of capitals like "XMLParser" → "XML Parser").
        internal static string SplitCamelCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length + 4);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (i > 0 && char.IsUpper(c))
                {
                    var prevLower = char.IsLower(s[i - 1]);
                    // Looking at the next character splits the end of a capital run: "ABc" becomes
                    // "A Bc". The first character and digits never get a separator.
                    var nextLower = i + 1 < s.Length && char.IsLower(s[i + 1]);
                    if (prevLower || nextLower)
                        sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // "ShareSuite" → "share_suite", "XMLParser" → "xml_parser", "Mod2" → "mod2".
        internal static string ToSnakeCase(string s)
        {
            // Uses the same split rule as SplitCamelCase, so the display name and the namespace
            // break at the same points.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length + 4);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (i > 0 && char.IsUpper(c))
                {
                    var prevLower = char.IsLower(s[i - 1]);
                    var nextLower = i + 1 < s.Length && char.IsLower(s[i + 1]);
                    if (prevLower || nextLower)
                        sb.Append('_');
                }
                // Invariant casing keeps the namespace independent of the current culture.
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
