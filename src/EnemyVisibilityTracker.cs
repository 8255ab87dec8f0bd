/*
 * Global count of visible enemies, raised and lowered by calls and never dropping below zero.
 */
using UnityEngine;

public static class EnemyVisibilityTracker
{
    public static int VisibleCount { get; private set; }

    public static void RegisterVisible()
    {
        VisibleCount++;
    }

    public static void RegisterInvisible()
    {
        VisibleCount = Mathf.Max(0, VisibleCount - 1);
    }
}
