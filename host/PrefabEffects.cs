/*
 * Builds the effect and pickup prefabs and exposes them through static properties that other
 * builders wire in, such as the scrap circle for the level director and the energy pickup for a
 * straight chunk. Each prefab is made with EngineHost.CreatePrefab, given PrefabKit renderers,
 * colliders and frame sprites, and then has its serialized fields set by name through Wire.Set.
 * Build must run before any of these properties is read.
 */
using UnityEngine;

/// <summary>
/// Effect and pickup prefabs: explosions, bullet impacts, muzzle flashes, the shockwave, the mine
/// blast, the laser turret's beam, the scrap reward circle and the energy pickup.
/// </summary>
internal static class PrefabEffects
{
    internal static GameObject SmallExplosion { get; private set; }
    internal static GameObject MediumExplosion { get; private set; }
    internal static GameObject Impact { get; private set; }
    internal static GameObject MuzzleFlash { get; private set; }
    internal static ShockwaveFX Shockwave { get; private set; }
    internal static MineExplosionFX MineExplosion { get; private set; }
    internal static TurretBeam TurretBeam { get; private set; }
    internal static GameObject ScrapCircle { get; private set; }
    internal static GameObject EnergyPickup { get; private set; }
    internal static Material WhiteFlash { get; private set; }

    internal static void Build()
    {
        WhiteFlash = new Material();
        WhiteFlash.name = "SpriteWhiteFlash";

        // Burst arguments are the frame size, the frame count and the lifetime in seconds.
        SmallExplosion = Burst("Explosion_Small", 1.2f, 8, 0.55f);
        MediumExplosion = Burst("Explosion_Medium", 2f, 10, 0.7f);
        Impact = Burst("BulletImpact", 0.4f, 4, 0.2f);
        MuzzleFlash = Burst("EnemyMuzzleFlash", 0.5f, 3, 0.12f);

        GameObject wave = EngineHost.CreatePrefab("Shockwave");
        // The sorting orders are 30 for bursts, 40 for the shockwave and mine blast, 45 for the
        // beam, and 240 and 250 for the pickups, so pickups draw above every effect.
        SpriteRenderer waveRenderer = PrefabKit.Renderer(wave, PrefabKit.Blank("Shockwave", 2f, 2f), 40);
        Shockwave = wave.AddComponent<ShockwaveFX>();
        Wire.Set(Shockwave, "sr", waveRenderer);

        GameObject blast = EngineHost.CreatePrefab("MineExplosion");
        // The renderer starts without a sprite; MineExplosionFX is given six 5 x 5 frames to show.
        SpriteRenderer blastRenderer = PrefabKit.Renderer(blast, null, 40);
        MineExplosion = blast.AddComponent<MineExplosionFX>();
        Wire.Set(MineExplosion, "spriteRenderer", blastRenderer);
        Wire.Set(MineExplosion, "explosionFrames", PrefabKit.Frames("MineExplosion", 6, 5f, 5f));

        // Art points along local up: TurretLaser scales it to thickness x length and turns it.
        GameObject beam = EngineHost.CreatePrefab("TurretBeam");
        PrefabKit.Renderer(beam, PrefabKit.Blank("TurretBeam", 1f, 1f), 45);
        // The 1 x 1 trigger box matches the 1 x 1 art, so scaling the object resizes the hit area
        // along with the beam.
        PrefabKit.Box(beam, 1f, 1f, true);
        TurretBeam = beam.AddComponent<TurretBeam>();

        ScrapCircle = EngineHost.CreatePrefab("ScrapCircle");
        // The scale is set on the root, so the sprite and the 0.5 radius trigger shrink together
        // to about 0.33 world units.
        ScrapCircle.transform.localScale = Vector3.one * 0.65f;
        PrefabKit.Renderer(ScrapCircle, PrefabKit.Blank("ScrapCircle", 1f, 1f), 250);
        PrefabKit.Circle(ScrapCircle, 0.5f, true);
        ScrapCircle.AddComponent<ScrapCirclePickup>();

        EnergyPickup = EngineHost.CreatePrefab("EnergyPickup");
        PrefabKit.Renderer(EnergyPickup, PrefabKit.Blank("EnergyPickup", 0.8f, 0.8f), 240);
        PrefabKit.Circle(EnergyPickup, 0.45f, true);
        EnergyPickup.AddComponent<EnergyPickup>();
    }

    /// <summary>
    /// A one-shot flipbook that grows and fades as a ShockwaveFX, which also removes it when done.
    /// </summary>
    private static GameObject Burst(string name, float size, int frameCount, float duration)
    {
        GameObject root = EngineHost.CreatePrefab(name);
        SpriteRenderer sr = PrefabKit.Renderer(root, null, 30);

        SpriteFlipbookOneShot flipbook = root.AddComponent<SpriteFlipbookOneShot>();
        Wire.Set(flipbook, "frames", PrefabKit.Frames(name, frameCount, size, size));
        // Frames per second is the frame count over the lifetime, so the flipbook ends as the fade
        // does: 8 frames over 0.55 s is about 14.5 per second.
        Wire.Set(flipbook, "framesPerSecond", frameCount / duration);

        ShockwaveFX fade = root.AddComponent<ShockwaveFX>();
        Wire.Set(fade, "sr", sr);
        Wire.Set(fade, "duration", duration);
        // Over its lifetime the burst grows from 0.8 to 1.2 times its size as it fades.
        Wire.Set(fade, "startScale", 0.8f);
        Wire.Set(fade, "endScale", 1.2f);
        return root;
    }
}
