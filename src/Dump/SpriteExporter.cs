namespace RoR2ItemSync.Dump
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Encodes Unity Sprites as base64 PNG strings for the dump's `icon` field.
    /// Sprites live inside atlas textures; we crop the sprite's textureRect into
    /// its own texture before encoding so packed atlases reproduce correctly.
    /// Atlases may not be readable, so we blit them through a temporary
    /// RenderTexture and ReadPixels to get a readable copy.
    /// </summary>
    internal static class SpriteExporter
    {
        // Cache by texture, exact crop, AND the texture's updateCount so a rebuilt
        // atlas (same handle) misses and re-encodes instead of serving an old PNG.
        private static readonly Dictionary<(Texture2D tex, Rect rect, uint generation), string> Encoded =
            new Dictionary<(Texture2D, Rect, uint), string>();
        // The cache holds at most 2048 entries and 16M characters in total; it is cleared
        // when either limit would be exceeded, and a single larger result is not cached.
        private static long _encodedCharacters;

        /// <summary>Encode a sprite as base64 PNG (cropped to its textureRect). Returns false on failure.</summary>
        public static bool TryEncodeSprite(Sprite sprite, out string base64)
        {
            base64 = "";
            if (sprite == null || sprite.texture == null) return false;
            return TryEncodeFromTexture(sprite.texture, sprite.textureRect, out base64);
        }

        /// <summary>
        /// Encode a whole texture. It may be regenerated during a dump, so its update
        /// generation is part of the cache key.
        /// </summary>
        public static bool TryEncodeTexture(Texture2D tex, out string base64)
        {
            base64 = "";
            if (tex == null) return false;
            return TryEncodeFromTexture(tex, new Rect(0, 0, tex.width, tex.height), out base64);
        }

        private static bool TryEncodeFromTexture(Texture2D src, Rect rect, out string base64)
        {
            base64 = "";
            // Rounded, so a width of 31.6 becomes 32.
            var w = Mathf.RoundToInt(rect.width);
            var h = Mathf.RoundToInt(rect.height);
            if (w <= 0 || h <= 0) return false;

            // The rect is part of the key, so different sprites on one atlas are cached
            // separately.
            var key = (src, rect, src.updateCount);
            if (Encoded.TryGetValue(key, out base64)) return true;

            RenderTexture rt = null;
            Texture2D readable = null;
            // Restored in finally so the caller's active render target is unchanged.
            var prevRt = RenderTexture.active;
            try
            {
                // Blit whole texture into an RT, then read back the sprite's rect.
                rt = RenderTexture.GetTemporary(src.width, src.height, 0);
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;

                readable = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why it was set above. The
                // origin is used unrounded with the rounded size.
                readable.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                readable.Apply();

                var png = readable.EncodeToPNG();
                // Returning here still runs the finally cleanup.
                if (png == null || png.Length == 0) return false;
                base64 = Convert.ToBase64String(png);

                if (Encoded.Count >= 2048 || _encodedCharacters + base64.Length > 16L * 1024 * 1024)
                {
                    Encoded.Clear();
                    _encodedCharacters = 0;
                }
                // A result over 16M characters has already emptied the cache through the check
                // above but is not stored itself.
                if (base64.Length <= 16 * 1024 * 1024)
                {
                    Encoded[key] = base64;
                    _encodedCharacters += base64.Length;
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Dump] Sprite export failed: " + e.Message);
                return false;
            }
            finally
            {
                RenderTexture.active = prevRt;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // Only the base64 string is kept, so the readable copy is destroyed on success
                // too.
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }
    }
}
