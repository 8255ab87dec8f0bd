using UnityEngine;

/// <summary>Small builders shared by the combat and enemy part tests.</summary>
internal static class TestKit
{
    /// <summary>The player's ship: tagged Player, a gravity-free dynamic body and a 1x1 box.</summary>
    internal static GameObject MakeShip(Vector2 position)
    {
        GameObject ship = new GameObject("Ship");
        ship.tag = "Player";
        ship.transform.position = position;
        ship.AddComponent<Rigidbody2D>().gravityScale = 0f;
        ship.AddComponent<BoxCollider2D>();
        return ship;
    }

    /// <summary>An object with a box collider of the given size; a trigger unless told otherwise.</summary>
    internal static GameObject MakeBox(string name, Vector2 position, Vector2 size, bool trigger = true)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    internal static Sprite BlankSprite()
    {
        return Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
    }
}
