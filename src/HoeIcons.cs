/*
 * Builds a 128x128 tool icon sprite for a mode name. It copies a base item icon (the pickaxe, the
 * hoe, or the given terrain sprite) into a readable texture through a temporary render target. It
 * then draws brown strokes over dark drop shadows on the CPU. Without a graphics device the
 * terrain sprite is returned as is, and mode names matched by no drawing branch get only the base
 * icon.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradaFen;

internal static class HoeIcons
{
  private const int Size = 128;
  internal static Sprite Create(string mode, Sprite terrain)
  {
    if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
    {
      return terrain;
    }
    // Other modes, or a missing prefab or ItemDrop, fall back to the terrain sprite.
    string source = mode == "trench" || mode == "deepen" ? "PickaxeBronze" :
      mode == "smooth" || mode == "unsmooth" || mode == "shallow" ? "Hoe" : null;
    GameObject prefab = source == null ? null :
      Jotunn.Managers.PrefabManager.Instance.GetPrefab(source);
    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
    Sprite item = drop ? drop.m_itemData.m_shared.m_icons[0] : terrain;
    Rect sourceRect = item.textureRect;
    RenderTexture previousTarget = RenderTexture.active;
    RenderTexture target = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
    // The scale and offset crop the sprite's rect out of its atlas texture. ReadPixels then reads
    // from the active target, so the target is made active and the previous one is restored before
    // release.
    Graphics.Blit(item.texture, target,
      new Vector2(sourceRect.width / item.texture.width,
        sourceRect.height / item.texture.height),
      new Vector2(sourceRect.x / item.texture.width,
        sourceRect.y / item.texture.height));
    RenderTexture.active = target;
    Texture2D icon = new(Size, Size, TextureFormat.RGBA32, false)
    {
      name = "native hoe " + mode,
      filterMode = FilterMode.Bilinear,
      wrapMode = TextureWrapMode.Clamp
    };
    icon.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
    RenderTexture.active = previousTarget;
    RenderTexture.ReleaseTemporary(target);
    Color[] pixels = icon.GetPixels();
    List<(Vector2 a, Vector2 b)> strokes = [];

    // Rasterizes a capsule by scanning all 16384 pixels: each pixel is projected onto the clamped
    // segment, and coverage falls linearly with distance (width 2 gives 0.5 at distance 2 and zero
    // at 2.5). The result is composited over the existing pixel.
    void Line(Vector2 a, Vector2 b, float width, bool shadow)
    {
      Vector2 delta = b - a;
      for (int y = 0; y < Size; y++)
      {
        for (int x = 0; x < Size; x++)
        {
          Vector2 p = new(x, y);
          float u = Mathf.Clamp01(Vector2.Dot(p - a, delta) / delta.sqrMagnitude);
          float alpha = Mathf.Clamp01(width + .5f - Vector2.Distance(p, a + delta * u));
          if (alpha <= 0)
          {
            continue;
          }
          // Varies the stroke colour by up to 8% in a diagonal sine pattern.
          float weave = .92f + .08f * Mathf.Sin(x * 1.7f + y * 2.1f);
          Color c = shadow ? new(.1f, .065f, .025f, .9f) :
            new(.73f * weave, .59f * weave, .30f * weave, 1);
          alpha *= c.a;
          int index = y * Size + x;
          Color under = pixels[index];
          // alpha is positive here, so outAlpha is never zero in the divisions below.
          float outAlpha = alpha + under.a * (1 - alpha);
          pixels[index] = new((c.r * alpha + under.r * under.a * (1 - alpha)) / outAlpha,
            (c.g * alpha + under.g * under.a * (1 - alpha)) / outAlpha,
            (c.b * alpha + under.b * under.a * (1 - alpha)) / outAlpha, outAlpha);
        }
      }
    }
    void Stroke(Vector2 a, Vector2 b) => strokes.Add((a, b));
    void Arrow(Vector2 a, Vector2 b)
    {
      Stroke(a, b);
      Vector2 direction = (b - a).normalized;
      Vector2 side = new(-direction.y, direction.x);
      // Arrow-head barbs sit 12 pixels back from the tip and 10 to each side.
      Stroke(b, b - direction * 12 + side * 10);
      Stroke(b, b - direction * 12 - side * 10);
    }
    if (mode == "start")
    {
      Stroke(new(64, 27), new(64, 94));
      Stroke(new(64, 94), new(91, 84));
      Stroke(new(91, 84), new(64, 74));
    }
    else if (mode == "trench")
    {
      Arrow(new(72, 24), new(111, 24));
    }
    else if (mode == "deepen")
    {
      Arrow(new(105, 67), new(105, 17));
    }
    else if (mode == "shallow")
    {
      Arrow(new(105, 17), new(105, 67));
    }
    else if (mode == "undo" || mode == "unsmooth")
    {
      // Undo draws a radius-30 arc around (67, 67) and unsmooth a radius-21 arc around (96, 37).
      // Both use 20 steps over 1.35 pi radians, and the last step carries the arrow head.
      Vector2 pivot = new(mode == "undo" ? 67 : 96, mode == "undo" ? 67 : 37);
      float radius = mode == "undo" ? 30 : 21;
      Vector2 previous = pivot + Vector2.right * radius;
      for (int i = 1; i <= 20; i++)
      {
        float angle = i / 20f * Mathf.PI * 1.35f;
        Vector2 next = pivot + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        if (i == 20)
        {
          Arrow(previous, next);
        }
        else
        {
          Stroke(previous, next);
        }
        previous = next;
      }
    }
    // Every shadow is drawn first, one pixel down and at width 4, so all the width-2 strokes lie
    // on top of every shadow.
    foreach ((Vector2 a, Vector2 b) in strokes)
    {
      Line(a + Vector2.down, b + Vector2.down, 4, true);
    }
    foreach ((Vector2 a, Vector2 b) in strokes)
    {
      Line(a, b, 2, false);
    }
    icon.SetPixels(pixels);
    // Uploads without mipmaps and leaves the texture readable.
    icon.Apply(false, false);
    Sprite result = Sprite.Create(icon, new Rect(0, 0, Size, Size), new(.5f, .5f));
    result.name = "hoe-" + mode;
    return result;
  }
}
