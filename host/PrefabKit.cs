using UnityEngine;

/// <summary>
/// Small building blocks for the prefabs and the gameplay part of the scene: layers, blank sprites,
/// children, colliders and bodies. What the editor would do by hand when authoring prefab files.
/// </summary>
internal static class PrefabKit
{
    // Layers the code masks (Bullet/EnemyBullet obstacleLayers, ShipMover2D auto-slide, Mine and
    // TurretLaser playerMask). Unity's built-in layers are 0-5; these are the project's own.
    internal const int IgnoreRaycastLayer = 2;
    internal const int PlayerLayer = 6;
    internal const int EnemyLayer = 7;
    internal const int CaveWallLayer = 8;
    internal const int PlayerBulletLayer = 9;
    internal const int EnemyBulletLayer = 10;

    internal const string PlayerTag = "Player";
    internal const string EnemyTag = "Enemy";

    private const float PixelsPerUnit = 20f;

    /// <summary>An empty sprite of the given size in world units (pivot in the centre).</summary>
    internal static Sprite Blank(string name, float width, float height)
    {
        int w = Mathf.Max(1, Mathf.RoundToInt(width * PixelsPerUnit));
        int h = Mathf.Max(1, Mathf.RoundToInt(height * PixelsPerUnit));
        Sprite sprite = Sprite.Create(new Texture2D(w, h, TextureFormat.RGBA32, false), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), PixelsPerUnit);
        sprite.name = name;
        return sprite;
    }

    /// <summary>A run of blank animation frames of one size.</summary>
    internal static Sprite[] Frames(string name, int count, float width, float height)
    {
        Sprite[] frames = new Sprite[count];
        for (int i = 0; i < count; i++)
        {
            frames[i] = Blank(name + "_" + i, width, height);
        }
        return frames;
    }

    /// <summary>A child object at a local position; components go on after it is parented.</summary>
    internal static GameObject Child(GameObject parent, string name, float x = 0f, float y = 0f)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = new Vector3(x, y, 0f);
        go.layer = parent.layer;
        return go;
    }

    /// <summary>A scene object that stays inactive until its components are wired.</summary>
    internal static GameObject InactiveRoot(string name, float x = 0f, float y = 0f)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = new Vector3(x, y, 0f);
        return go;
    }

    internal static SpriteRenderer Renderer(GameObject go, Sprite sprite, int sortingOrder = 0)
    {
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = sortingOrder;
        return sr;
    }

    /// <summary>A child carrying only a sprite.</summary>
    internal static SpriteRenderer SpriteChild(GameObject parent, string name, float width, float height, int sortingOrder, float x = 0f, float y = 0f)
    {
        return Renderer(Child(parent, name, x, y), Blank(name, width, height), sortingOrder);
    }

    internal static BoxCollider2D Box(GameObject go, float width, float height, bool trigger, float offsetX = 0f, float offsetY = 0f)
    {
        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
        box.size = new Vector2(width, height);
        box.offset = new Vector2(offsetX, offsetY);
        box.isTrigger = trigger;
        return box;
    }

    internal static CircleCollider2D Circle(GameObject go, float radius, bool trigger)
    {
        CircleCollider2D circle = go.AddComponent<CircleCollider2D>();
        circle.radius = radius;
        circle.isTrigger = trigger;
        return circle;
    }

    /// <summary>A body with no gravity and no spin; the scripts drive its velocity.</summary>
    internal static Rigidbody2D Body(GameObject go, RigidbodyType2D type)
    {
        Rigidbody2D rb = go.AddComponent<Rigidbody2D>();
        rb.bodyType = type;
        rb.gravityScale = 0f;
        rb.freezeRotation = true;
        return rb;
    }

    internal static void Tag(GameObject go, string tag, int layer)
    {
        go.tag = tag;
        go.layer = layer;
    }
}
