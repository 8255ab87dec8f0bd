using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Blank art: sprites that only have a size, audio clips that hold no sound.
/// </summary>
internal static class Art
{
    /// <summary>An empty sprite of w x h pixels at 100 pixels per unit, pivot in the centre.</summary>
    internal static Sprite Sprite(string name, int w = 64, int h = 64)
    {
        Sprite sprite = UnityEngine.Sprite.Create(new Texture2D(w, h, TextureFormat.RGBA32, false), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    internal static AudioClip Clip(string name)
    {
        return new AudioClip { name = name };
    }

    /// <summary>Gives every empty serialized AudioClip or AudioClip[] field of the component a blank clip named after the field.</summary>
    internal static void FillClips(object target)
    {
        for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.FieldType == typeof(AudioClip) && (AudioClip)field.GetValue(target) == null)
                {
                    field.SetValue(target, Clip(field.Name));
                }
                else if (field.FieldType == typeof(AudioClip[]) && ((AudioClip[])field.GetValue(target) ?? new AudioClip[0]).Length == 0)
                {
                    field.SetValue(target, new[] { Clip(field.Name) });
                }
            }
        }
    }
}
