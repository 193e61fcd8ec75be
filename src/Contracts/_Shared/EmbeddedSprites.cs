/*
 * Builds a Sprite from an image embedded as a manifest resource of this assembly, throwing
 * FileNotFoundException when the resource is absent and InvalidDataException when its bytes cannot
 * be decoded.
 */
using System.IO;
using UnityEngine;


namespace TelviVia.Contracts._Shared;

internal static class EmbeddedSprites
{
    internal static Sprite Load(string logicalName, string textureName, FilterMode filter)
    {
        using Stream stream = typeof(EmbeddedSprites).Assembly.GetManifestResourceStream(logicalName)
            ?? throw new FileNotFoundException("Missing embedded sprite: " + logicalName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // LoadImage resizes the texture to the decoded image, so 2x2 is only the starting size.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = textureName,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = filter
        };
        if (!texture.LoadImage(memory.ToArray(), true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Invalid embedded sprite: " + logicalName);
        }
        // The pivot is centred at 100 pixels per unit.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(.5f, .5f), 100f);
    }
}
