using System.Collections.Generic;
using UnityEngine;

namespace MoreEvents;

/// <summary>
/// The markers' icons by name. No art ships with the mod: each name gets a blank white square,
/// made once, that the HUD tints with the marker's colour.
/// </summary>
internal static class Icons
{
    private static readonly Dictionary<string, Sprite> cache = new();

    internal static Sprite Get(string name)
    {
        if (cache.TryGetValue(name, out var sprite) && sprite != null) return sprite;
        return cache[name] = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
    }
}
