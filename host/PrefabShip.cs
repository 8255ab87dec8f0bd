/*
 * Builds the player ship prefab and the player bullet prefab in code. BuildShip puts a body, a
 * solid box and every player script on one root, then makes the child objects (fire points,
 * hurtbox, laser, muzzle flash, death effects and the visual slots) and wires them and the sibling
 * scripts into each script's named fields. The one PlayerHealth, ShipMover2D and ShipBuildAndApply
 * instances are shared by reference across many of those scripts. Slot, Slots and Flame make the
 * sprite children, and AddRoots gathers slot roots into the list of objects hidden on death. Each
 * component is added before anything is wired into it.
 */
using UnityEngine;

/// <summary>
/// The player's ship prefab with all its player components and visuals, and the ship's bullet.
/// </summary>
internal static class PrefabShip
{
    /// <summary>
    /// Root: body, solid hull and the player scripts. Children: FirePoint, LaserFirePoint, the
    /// Hurtbox trigger, the UltimateLaser, MuzzleFlash, DeathFx and VisualRoot with every upgrade,
    /// damage, exhaust and smoke slot the visual scripts switch.
    /// </summary>
    internal static GameObject BuildShip()
    {
        GameObject ship = EngineHost.CreatePrefab("PlayerShip");
        PrefabKit.Tag(ship, PrefabKit.PlayerTag, PrefabKit.PlayerLayer);

        Rigidbody2D rb = PrefabKit.Body(ship, RigidbodyType2D.Dynamic);
        // The solid hull is 1.4 by 0.6, and the Hurtbox trigger below is 1.6 by 0.8, so the
        // hurtbox reaches 0.1 past the hull on every side: (1.6 − 1.4) / 2 = 0.1 and (0.8 − 0.6) /
        // 2 = 0.1.
        PrefabKit.Box(ship, 1.4f, 0.6f, false);

        // All player scripts sit on the root and are kept in locals, because the wiring further
        // down hands these same instances to one another.
        ShipMover2D mover = ship.AddComponent<ShipMover2D>();
        PlayerHealth health = ship.AddComponent<PlayerHealth>();
        PlayerEnergy energy = ship.AddComponent<PlayerEnergy>();
        PlayerGun gun = ship.AddComponent<PlayerGun>();
        PlayerUltimate ultimate = ship.AddComponent<PlayerUltimate>();
        PlayerAutoRepair autoRepair = ship.AddComponent<PlayerAutoRepair>();
        PlayerWindowRepair windowRepair = ship.AddComponent<PlayerWindowRepair>();
        PlayerHitFeedback hitFeedback = ship.AddComponent<PlayerHitFeedback>();
        ShipVisualMotion motion = ship.AddComponent<ShipVisualMotion>();
        ShipVisualUpgrades upgrades = ship.AddComponent<ShipVisualUpgrades>();
        PlayerArmorBreakVisual armorBreak = ship.AddComponent<PlayerArmorBreakVisual>();
        PlayerSmokeVisual smoke = ship.AddComponent<PlayerSmokeVisual>();
        PlayerDeathExplosionVisual death = ship.AddComponent<PlayerDeathExplosionVisual>();
        PlayerExhaustVisual exhaust = ship.AddComponent<PlayerExhaustVisual>();
        // Last, so its Awake (which rebuilds and pushes the stats) finds the others awake.
        ShipBuildAndApply build = ship.AddComponent<ShipBuildAndApply>();

        // Both fire points start at the same spot, 0.9 ahead of the centre. They are separate
        // objects, and ShipVisualUpgrades receives each of them as its own field.
        GameObject firePoint = PrefabKit.Child(ship, "FirePoint", 0.9f, 0f);
        GameObject laserFirePoint = PrefabKit.Child(ship, "LaserFirePoint", 0.9f, 0f);

        GameObject hurtboxObject = PrefabKit.Child(ship, "Hurtbox");
        PrefabKit.Tag(hurtboxObject, PrefabKit.PlayerTag, PrefabKit.PlayerLayer);
        BoxCollider2D hurtbox = PrefabKit.Box(hurtboxObject, 1.6f, 0.8f, true);
        PlayerHurtbox hurtboxScript = hurtboxObject.AddComponent<PlayerHurtbox>();
        // The hurtbox script on the child gets the PlayerHealth on the root, so hits on the
        // trigger child reach the ship's single health component.
        Wire.Set(hurtboxScript, "playerHealth", health);

        // The laser is not tagged Player (chunk triggers compare the collider's own tag) and sits
        // on Ignore Raycast, so blast overlaps (Mine) do not count its long box as the ship.
        GameObject laser = PrefabKit.Child(ship, "UltimateLaser", 0.9f, 0f);
        laser.layer = PrefabKit.IgnoreRaycastLayer;
        // The trigger is 40 long with a 20 offset, which is half its length, so it starts at the
        // laser's own origin. Traced: the laser sits 0.9 ahead of the ship, the box centre is at
        // 0.9 + 20 = 20.9, and the box spans 0.9 to 40.9.
        PrefabKit.Box(laser, 40f, 0.6f, true, 20f, 0f);
        UltimateLaserView laserView = laser.AddComponent<UltimateLaserView>();
        LaserDamageArea laserDamage = laser.AddComponent<LaserDamageArea>();
        SpriteRenderer laserVisual = PrefabKit.SpriteChild(laser, "Visual", 4f, 0.75f, 60);
        Wire.Set(laserView, "origin", laserFirePoint.transform);
        Wire.Set(laserView, "visualRoot", laserVisual.transform);
        Wire.Set(laserView, "visualRenderer", laserVisual);
        // The ship root, not the laser child, is given as the damage instigator.
        Wire.Set(laserDamage, "damageInstigator", ship);
        // The laser starts inactive. PlayerUltimate receives this object as laserObject, together
        // with its view and damage components.
        laser.SetActive(false);

        GameObject muzzle = PrefabKit.Child(ship, "MuzzleFlash", 1f, 0f);
        // The flash is a blank 0.4 by 0.3 sprite at sorting order 55. That puts it above the
        // bullets at 50 and below the laser visual at 60.
        SpriteRenderer muzzleRenderer = PrefabKit.Renderer(muzzle, PrefabKit.Blank("MuzzleFlash", 0.4f, 0.3f), 55);
        FxPlayer muzzleFx = muzzle.AddComponent<FxPlayer>();
        Wire.Set(muzzleFx, "spriteRenderer", muzzleRenderer);

        GameObject deathFx = PrefabKit.Child(ship, "DeathFx");
        GameObject explosionPoint = PrefabKit.Child(deathFx, "ExplosionPoint");
        GameObject finalExplosionObject = PrefabKit.Child(deathFx, "FinalExplosion");
        // The renderer starts with no sprite. The flipbook component added next gets the 10
        // death-explosion frames, each 3 by 3.
        PrefabKit.Renderer(finalExplosionObject, null, 80);
        SpriteFlipbookOneShot finalExplosion = finalExplosionObject.AddComponent<SpriteFlipbookOneShot>();
        Wire.Set(finalExplosion, "frames", PrefabKit.Frames("PlayerDeathExplosion", 10, 3f, 3f));
        // playOnEnable is off, so enabling DeathFx does not start the flipbook by itself.
        // PlayerDeathExplosionVisual holds it as finalExplosion.
        Wire.Set(finalExplosion, "playOnEnable", false);

        // ---- visuals ----
        GameObject visualRoot = PrefabKit.Child(ship, "VisualRoot");
        // Sorting orders stack the ship from back to front: exhaust flames 8, engine slots 9, base
        // hull 10, gun slots 11, reactor slots 12, armor 13, damage stages 14.
        SpriteRenderer baseShip = PrefabKit.SpriteChild(visualRoot, "Ship_Base", 1.6f, 0.8f, 10);

        // The stock gun is made with Slot, not Slots, so it stays active. Its fire point marker
        // sits at half its width: 0.5 × 0.5 = 0.25.
        ShipVisualUpgrades.VisualSlot stockGun = Slot(visualRoot, "Gun_Stock", 0.5f, 0.2f, 11, 0.45f, -0.1f, true, false);
        // This creates Gun_Lv1 to Gun_Lv4, all hidden, each with a FirePointMarker at 0.6 × 0.5 =
        // 0.3 from the slot root.
        ShipVisualUpgrades.VisualSlot[] gunSlots = Slots(visualRoot, "Gun_Lv", 4, 0.6f, 0.25f, 11, 0.5f, -0.1f, true, false);
        // This creates five reactor slots, Reactor_Lv1 to Reactor_Lv5. Only these carry a
        // LaserFirePointMarker, placed at (0.7, −0.2) under each slot.
        ShipVisualUpgrades.VisualSlot[] ultimateSlots = Slots(visualRoot, "Reactor_Lv", 5, 0.5f, 0.3f, 12, 0.2f, 0.2f, false, true);
        ShipVisualUpgrades.VisualSlot[] engineSlots = Slots(visualRoot, "Engine_Lv", 4, 0.4f, 0.3f, 9, -0.7f, 0f, false, false);
        ShipVisualUpgrades.VisualSlot[] armorSlots = Slots(visualRoot, "Armor_Lv", 4, 1.2f, 0.5f, 13, 0f, 0f, false, false);
        // Three damage stages, larger than the hull sprite (1.2 by 0.6 against the hull's 0.6
        // height) and drawn above everything else on the ship.
        ShipVisualUpgrades.VisualSlot[] damageSlots = Slots(visualRoot, "Damage_Stage", 3, 1.2f, 0.6f, 14, 0f, 0f, false, false);

        Wire.Set(upgrades, "visualRoot", visualRoot);
        Wire.Set(upgrades, "baseShipRenderer", baseShip);
        Wire.Set(upgrades, "runtimeFirePoint", firePoint.transform);
        Wire.Set(upgrades, "runtimeLaserFirePoint", laserFirePoint.transform);
        Wire.Set(upgrades, "stockGunSlot", stockGun);
        Wire.Set(upgrades, "gunSlots", gunSlots);
        Wire.Set(upgrades, "ultimateSlots", ultimateSlots);
        Wire.Set(upgrades, "engineSlots", engineSlots);
        Wire.Set(upgrades, "armorSlots", armorSlots);
        Wire.Set(upgrades, "damageSlots", damageSlots);
        Wire.Set(upgrades, "health", health);

        // There is one armor piece per armor slot, so the count follows armorSlots (4). Piece i
        // requires armor level i + 1: Armor_Lv1 needs level 1, and Armor_Lv4 needs level 4.
        PlayerArmorBreakVisual.ArmorPiece[] pieces = new PlayerArmorBreakVisual.ArmorPiece[armorSlots.Length];
        for (int i = 0; i < pieces.Length; i++)
        {
            pieces[i] = new PlayerArmorBreakVisual.ArmorPiece { root = armorSlots[i].root, requiredArmorLevel = i + 1, canDetach = true };
        }
        Wire.Set(armorBreak, "health", health);
        Wire.Set(armorBreak, "shipBuild", build);
        Wire.Set(armorBreak, "pieces", pieces);

        // There are five exhaust levels, indexed 0 to 4, with unlockAtEngineLevel equal to the
        // index. Unlike the slots, their names start at Exhaust_Lv0.
        PlayerExhaustVisual.ExhaustLevel[] exhaustLevels = new PlayerExhaustVisual.ExhaustLevel[5];
        GameObject[] exhaustRoots = new GameObject[exhaustLevels.Length];
        for (int i = 0; i < exhaustLevels.Length; i++)
        {
            // Every level root sits at the same spot, 0.95 behind the centre. Only their flame
            // lengths differ: idle 0.5 to 0.9 and boost 0.8 to 1.2, in 0.1 steps.
            GameObject levelRoot = PrefabKit.Child(visualRoot, "Exhaust_Lv" + i, -0.95f, 0f);
            exhaustRoots[i] = levelRoot;
            exhaustLevels[i] = new PlayerExhaustVisual.ExhaustLevel
            {
                unlockAtEngineLevel = i,
                root = levelRoot,
                idleRoot = Flame(levelRoot, "Idle", 0.5f + 0.1f * i),
                boostRoot = Flame(levelRoot, "Boost", 0.8f + 0.1f * i)
            };
        }
        Wire.Set(exhaust, "shipBuild", build);
        Wire.Set(exhaust, "mover", mover);
        Wire.Set(exhaust, "levels", exhaustLevels);

        // Both smoke particle systems are shared. PlayerSmokeVisual and PlayerDeathExplosionVisual
        // receive the same two instances.
        ParticleSystem smokeLight = PrefabKit.Child(visualRoot, "Smoke_Light", -0.3f, 0.1f).AddComponent<ParticleSystem>();
        ParticleSystem smokeHeavy = PrefabKit.Child(visualRoot, "Smoke_Heavy", -0.3f, 0.1f).AddComponent<ParticleSystem>();
        Wire.Set(smoke, "health", health);
        Wire.Set(smoke, "smokeLight", smokeLight);
        Wire.Set(smoke, "smokeHeavy", smokeHeavy);

        // Only the ship's own parts vanish on death; VisualRoot itself and DeathFx stay.
        System.Collections.Generic.List<GameObject> hide = new System.Collections.Generic.List<GameObject> { baseShip.gameObject, stockGun.root };
        // Every level slot is added to the hide list, hidden or not, along with the five exhaust
        // roots. This makes the list 2 + 4 + 5 + 4 + 4 + 3 + 5 = 27 objects.
        AddRoots(hide, gunSlots);
        AddRoots(hide, ultimateSlots);
        AddRoots(hide, engineSlots);
        AddRoots(hide, armorSlots);
        AddRoots(hide, damageSlots);
        hide.AddRange(exhaustRoots);
        Wire.Set(death, "health", health);
        Wire.Set(death, "explosionRoot", deathFx);
        Wire.Set(death, "explosionPoint", explosionPoint.transform);
        Wire.Set(death, "finalExplosion", finalExplosion);
        Wire.Set(death, "objectsToHideOnDeath", hide.ToArray());
        Wire.Set(death, "smokeLight", smokeLight);
        Wire.Set(death, "smokeHeavy", smokeHeavy);

        // ---- scripts ----
        Wire.Set(mover, "autoSlideCollisionLayers", (LayerMask)(1 << PrefabKit.CaveWallLayer));

        Wire.Set(gun, "firePoint", firePoint.transform);
        Wire.Set(gun, "shipMover", mover);
        Wire.Set(gun, "shipBuild", build);
        Wire.Set(gun, "energy", energy);
        Wire.Set(gun, "muzzleFlash", muzzleFx);

        Wire.Set(ultimate, "health", health);
        Wire.Set(ultimate, "energy", energy);
        // PlayerUltimate gets the hurtbox collider itself, not the PlayerHurtbox script.
        Wire.Set(ultimate, "hurtboxCollider", hurtbox);
        Wire.Set(ultimate, "laserObject", laser);
        Wire.Set(ultimate, "laserView", laserView);
        Wire.Set(ultimate, "laserDamage", laserDamage);

        Wire.Set(autoRepair, "health", health);
        Wire.Set(autoRepair, "gun", gun);
        Wire.Set(windowRepair, "playerHealth", health);

        Wire.Set(hitFeedback, "health", health);
        Wire.Set(hitFeedback, "visualRoot", visualRoot.transform);
        Wire.Set(hitFeedback, "whiteFlashMaterial", PrefabEffects.WhiteFlash);

        Wire.Set(motion, "visualRoot", visualRoot.transform);
        Wire.Set(motion, "mover", mover);
        Wire.Set(motion, "health", health);
        Wire.Set(motion, "rb", rb);

        // The shared data assets are read from Data, so Data has to be loaded before BuildShip
        // runs.
        Wire.Set(build, "baseStats", Data.BaseStats);
        Wire.Set(build, "upgradeDb", Data.UpgradeDatabase);
        Wire.Set(build, "windowRepair", windowRepair);

        return ship;
    }

    /// <summary>Pooled by BulletPool; flies right on a kinematic body and breaks on cave walls.</summary>
    internal static Bullet BuildBullet()
    {
        // The bullet has a kinematic body and a 0.4 by 0.15 trigger on the player bullet layer.
        // Its sprite below is a little larger, 0.45 by 0.18.
        GameObject root = EngineHost.CreatePrefab("PlayerBullet");
        root.layer = PrefabKit.PlayerBulletLayer;
        PrefabKit.Body(root, RigidbodyType2D.Kinematic);
        PrefabKit.Box(root, 0.4f, 0.15f, true);

        Bullet bullet = root.AddComponent<Bullet>();
        Wire.Set(bullet, "impactFxPrefab", PrefabEffects.Impact);
        Wire.Set(bullet, "obstacleLayers", (LayerMask)(1 << PrefabKit.CaveWallLayer));

        SpriteRenderer sprite = PrefabKit.SpriteChild(root, "Sprite", 0.45f, 0.18f, 50);
        BulletVisualAnimator animator = root.AddComponent<BulletVisualAnimator>();
        Wire.Set(animator, "spriteRenderer", sprite);
        // The spawn animation has 3 frames and the flight animation 2, both at the sprite's size.
        Wire.Set(animator, "spawnFrames", PrefabKit.Frames("BulletSpawn", 3, 0.45f, 0.18f));
        Wire.Set(animator, "flightFrames", PrefabKit.Frames("BulletFlight", 2, 0.45f, 0.18f));
        return bullet;
    }

    /// <summary>
    /// This makes a sprite child at (x, y) under parent and wraps it as a VisualSlot. The marker
    /// flags decide whether fire point markers are created under it.
    /// </summary>
    private static ShipVisualUpgrades.VisualSlot Slot(GameObject parent, string name, float w, float h, int order, float x, float y, bool gunMarker, bool laserMarker)
    {
        GameObject root = PrefabKit.SpriteChild(parent, name, w, h, order, x, y).gameObject;
        ShipVisualUpgrades.VisualSlot slot = new ShipVisualUpgrades.VisualSlot { root = root };

        if (gunMarker)
            slot.firePointMarker = PrefabKit.Child(root, "FirePointMarker", w * 0.5f, 0f).transform;

        if (laserMarker)
            slot.laserFirePointMarker = PrefabKit.Child(root, "LaserFirePointMarker", 0.7f, -0.2f).transform;

        return slot;
    }

    /// <summary>Level slots start hidden; ShipVisualUpgrades shows them by upgrade level.</summary>
    private static ShipVisualUpgrades.VisualSlot[] Slots(GameObject parent, string prefix, int count, float w, float h, int order, float x, float y, bool gunMarker, bool laserMarker)
    {
        ShipVisualUpgrades.VisualSlot[] slots = new ShipVisualUpgrades.VisualSlot[count];
        for (int i = 0; i < count; i++)
        {
            // Names are numbered from 1, so prefix "Gun_Lv" with count 4 gives Gun_Lv1 to Gun_Lv4.
            // Every slot shares the same size, order and position.
            slots[i] = Slot(parent, prefix + (i + 1), w, h, order, x, y, gunMarker, laserMarker);
            slots[i].root.SetActive(false);
        }
        return slots;
    }

    /// <summary>
    /// This appends each slot's root to the list in array order.
    /// </summary>
    private static void AddRoots(System.Collections.Generic.List<GameObject> list, ShipVisualUpgrades.VisualSlot[] slots)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            list.Add(slots[i].root);
        }
    }

    /// <summary>An exhaust flame group: one looping flipbook sprite.</summary>
    private static GameObject Flame(GameObject levelRoot, string name, float length)
    {
        GameObject group = PrefabKit.Child(levelRoot, name);
        // The flame is centred half its length behind the group origin, so it reaches backwards
        // from the level root. For length 0.6 the centre is at −0.3.
        GameObject flame = PrefabKit.Child(group, "Flame", -length * 0.5f, 0f);
        PrefabKit.Renderer(flame, null, 8);
        SpriteFlipbookLoop loop = flame.AddComponent<SpriteFlipbookLoop>();
        // The frame asset name is built from the level and group names. For example, level root
        // "Exhaust_Lv2" and "Idle" give "Exhaust_Exhaust_Lv2_Idle". It has 4 frames, length by
        // 0.3.
        Wire.Set(loop, "frames", PrefabKit.Frames("Exhaust_" + levelRoot.name + "_" + name, 4, length, 0.3f));
        // The group is returned rather than the flame, so idleRoot and boostRoot refer to the
        // group object.
        return group;
    }
}
