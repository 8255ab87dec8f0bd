/*
 * Builds every enemy prefab and the enemy bullet in code, then hands the enemy prefabs out as a
 * catalog. Build runs each builder once and stores the results in the static properties, so
 * Catalog and the command ship's drone spawner read them only after those builders have run. The
 * enemy builders follow one pattern: Root adds identity, profile, tag and layer; a body and
 * colliders follow, then the enemy's own components, then BodySprite and Visuals; WireHealth and
 * Activator come last. Wire.Set is given each field as a string, so that string has to match the
 * target component's field name. PrefabEffects values are read at the moment each builder runs.
 */
using UnityEngine;

/// <summary>
/// One prefab per LevelEnemyId (drone, shooter, armed, elite, escalator, command ship, mine, gun
/// turret), the laser turret placed in the cave, and the enemy bullet. Every enemy carries
/// EnemyIdentity, EnemyProfile, an EnemyVisibilityReporter on its body sprite and the shared
/// visual set (EnemyVisualController, EnemyHitFlash, EnemyDamageVisuals, EnemyExplosionVisuals).
/// </summary>
internal static class PrefabEnemies
{
    /// <summary>
    /// Each property stays null until Build assigns it, and only Build can assign it because the
    /// setters are private.
    /// </summary>
    internal static GameObject Drone { get; private set; }
    internal static GameObject Shooter { get; private set; }
    internal static GameObject Armed { get; private set; }
    internal static GameObject Elite { get; private set; }
    internal static GameObject Escalator { get; private set; }
    internal static GameObject CommandShip { get; private set; }
    internal static GameObject Mine { get; private set; }
    internal static GameObject Turret { get; private set; }
    internal static GameObject LaserTurret { get; private set; }
    /// <summary>
    /// The bullet is kept as its EnemyBullet component rather than as a GameObject, unlike the
    /// enemies.
    /// </summary>
    internal static EnemyBullet Bullet { get; private set; }

    /// <summary>
    /// Order matters in one place: Drone is built before CommandShip, because BuildCommandShip
    /// copies the Drone reference into its spawner.
    /// </summary>
    internal static void Build()
    {
        Bullet = BuildEnemyBullet();
        Drone = BuildDrone();
        Shooter = BuildShooter();
        Armed = BuildArmed();
        Elite = BuildElite();
        Escalator = BuildEscalator();
        // If this ran before BuildDrone, the spawner's dronePrefab would be wired to null.
        CommandShip = BuildCommandShip();
        Mine = BuildMine();
        Turret = BuildGunTurret();
        // LaserTurret is built here but gets no catalog slot. It is read directly from this
        // property.
        LaserTurret = BuildLaserTurret();
    }

    /// <summary>The catalog LevelDirector hands to EncounterDirector: one slot per LevelEnemyId.</summary>
    internal static EnemyPrefabCatalog Catalog()
    {
        // A new catalog is made on each call and filled from the current properties, so calling
        // this before Build fills every slot with null.
        EnemyPrefabCatalog catalog = new EnemyPrefabCatalog();
        Wire.Set(catalog, "dronePrefab", Drone);
        Wire.Set(catalog, "shooterPrefab", Shooter);
        Wire.Set(catalog, "armedPrefab", Armed);
        Wire.Set(catalog, "elitePrefab", Elite);
        Wire.Set(catalog, "escalatorPrefab", Escalator);
        // The command ship goes into the slot named miniBossPrefab; the slot name differs from the
        // property name.
        Wire.Set(catalog, "miniBossPrefab", CommandShip);
        Wire.Set(catalog, "minePrefab", Mine);
        Wire.Set(catalog, "turretPrefab", Turret);
        return catalog;
    }

    // ---- enemies ----

    private static GameObject BuildDrone()
    {
        // Drone and mine are the only builders that pass weak as true.
        GameObject root = Root("Enemy_Drone", "drone", EnemyCategory.Weak, true);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);
        // The drone's only collider is this trigger circle on the root, with radius 0.45.
        PrefabKit.Circle(root, 0.45f, true);

        DroneController controller = root.AddComponent<DroneController>();
        DroneHealth health = root.AddComponent<DroneHealth>();
        DroneKamikaze kamikaze = root.AddComponent<DroneKamikaze>();
        // DamageOnTouch gets no wiring here.
        root.AddComponent<DamageOnTouch>();

        GameObject visualRoot;
        // The body sprite is 0.9 by 0.7, the same size as the idle and attack frames wired below.
        SpriteRenderer body = BodySprite(root, "Body", 0.9f, 0.7f, out visualRoot);
        // The glow sits 0.5 units right of the centre at sorting order 19, one below the body's
        // 20, so it draws behind the body.
        SpriteRenderer glow = PrefabKit.SpriteChild(visualRoot, "EngineGlow", 0.3f, 0.25f, 19, 0.5f, 0f);
        DroneVisualAnimator animator = root.AddComponent<DroneVisualAnimator>();
        Wire.Set(animator, "bodyRenderer", body);
        Wire.Set(animator, "visualRoot", visualRoot.transform);
        Wire.Set(animator, "idleFrames", PrefabKit.Frames("DroneIdle", 4, 0.9f, 0.7f));
        Wire.Set(animator, "attackFrames", PrefabKit.Frames("DroneAttack", 4, 0.9f, 0.7f));
        Wire.Set(animator, "engineGlowRenderer", glow);
        Wire.Set(animator, "engineGlowFrames", PrefabKit.Frames("DroneGlow", 3, 0.3f, 0.25f));
        Wire.Set(controller, "visualAnimator", animator);

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Small, EnemyAudioCharacter.Drone);
        // The controller and the kamikaze are the behaviours disabled on death.
        WireHealth(root, health, visuals, controller, kamikaze);
        Wire.Set(kamikaze, "droneHealth", health);

        // The activator enables only the controller; the kamikaze is not in its list.
        Activator(root, controller);
        return root;
    }

    private static GameObject BuildShooter()
    {
        GameObject root = Root("Enemy_Shooter", "shooter", EnemyCategory.Normal, false);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);
        PrefabKit.Box(root, 1.1f, 0.7f, true);

        ShooterController controller = root.AddComponent<ShooterController>();
        DroneHealth health = root.AddComponent<DroneHealth>();
        // The shooter's DroneHealth is given 3 HP. The drone keeps whatever maxHP DroneHealth
        // carries by default.
        Wire.Set(health, "maxHP", 3);

        // The gun sits 0.4 left of the centre and its fire point another 0.3 further left, so
        // shots start 0.7 units left of the root.
        GameObject gunObject = PrefabKit.Child(root, "Gun", -0.4f, 0f);
        ShooterGun gun = gunObject.AddComponent<ShooterGun>();
        GameObject firePoint = PrefabKit.Child(gunObject, "FirePoint", -0.3f, 0f);
        Wire.Set(gun, "firePoint", firePoint.transform);

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "Body", 1.2f, 0.8f, out visualRoot);
        ShooterVisualAnimator animator = root.AddComponent<ShooterVisualAnimator>();
        Wire.Set(animator, "bodyRenderer", body);
        Wire.Set(animator, "visualRoot", visualRoot.transform);
        Wire.Set(animator, "idleFrames", PrefabKit.Frames("ShooterIdle", 4, 1.2f, 0.8f));
        Wire.Set(controller, "visualAnimator", animator);

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Small, EnemyAudioCharacter.Shooter);
        // On death both the controller and the gun are disabled, and the activator below enables
        // both.
        WireHealth(root, health, visuals, controller, gun);

        Activator(root, controller, gun);
        return root;
    }

    private static GameObject BuildArmed()
    {
        // The armed enemy is the only one in the Armored category.
        GameObject root = Root("Enemy_Armed", "armed", EnemyCategory.Armored, false);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);
        PrefabKit.Box(root, 1.5f, 0.8f, true);

        ArmedController controller = root.AddComponent<ArmedController>();
        ArmedHealth health = root.AddComponent<ArmedHealth>();

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "Body", 1.6f, 0.9f, out visualRoot);
        // The armor overlay uses sorting order 21, so it draws above the body's 20.
        SpriteRenderer armor = PrefabKit.SpriteChild(visualRoot, "Armor", 1.4f, 0.7f, 21);
        ArmedVisualAnimator animator = root.AddComponent<ArmedVisualAnimator>();
        Wire.Set(animator, "bodyRenderer", body);
        Wire.Set(animator, "visualRoot", visualRoot.transform);
        Wire.Set(animator, "armorRenderer", armor);
        Wire.Set(animator, "idleFrames", PrefabKit.Frames("ArmedIdle", 4, 1.6f, 0.9f));
        Wire.Set(controller, "visualAnimator", animator);

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Medium, EnemyAudioCharacter.Armed);
        // ArmedHealth also gets the animator directly, in addition to the shared visual
        // controller.
        Wire.Set(health, "visualAnimator", animator);
        WireHealth(root, health, visuals, controller);

        Activator(root, controller);
        return root;
    }

    /// <summary>
    /// The HullCollider takes reduced damage, the Weakspot full damage only while open, and the
    /// Contact trigger reports touches for the ram; Contact is untagged so bullets pass it by.
    /// </summary>
    private static GameObject BuildElite()
    {
        // Unlike most builders, the Elite's root gets no collider. Its hull, weakspot and contact
        // children carry the colliders, and each is wired to health separately.
        GameObject root = Root("Enemy_Elite", "elite", EnemyCategory.Heavy, false);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);

        EliteController controller = root.AddComponent<EliteController>();
        EliteHealth health = root.AddComponent<EliteHealth>();
        EliteVisuals eliteVisuals = root.AddComponent<EliteVisuals>();

        GameObject hull = PrefabKit.Child(root, "HullCollider");
        // Child copies the root's layer, but the hull is tagged Enemy explicitly so that it counts
        // as an enemy hit.
        PrefabKit.Tag(hull, PrefabKit.EnemyTag, PrefabKit.EnemyLayer);
        BoxCollider2D hullCollider = PrefabKit.Box(hull, 1.8f, 1f, true);
        EliteBodyDamageable hullDamage = hull.AddComponent<EliteBodyDamageable>();
        Wire.Set(hullDamage, "health", health);

        // The weakspot sits on the hull's front face, so a bullet from the ship meets it before the
        // hull, which stays on while the Elite is open.
        GameObject weakspot = PrefabKit.Child(root, "Weakspot", -0.9f, 0f);
        PrefabKit.Tag(weakspot, PrefabKit.EnemyTag, PrefabKit.EnemyLayer);
        CircleCollider2D weakspotCollider = PrefabKit.Circle(weakspot, 0.35f, true);
        EliteWeakspotDamageable weakspotDamage = weakspot.AddComponent<EliteWeakspotDamageable>();
        Wire.Set(weakspotDamage, "health", health);

        GameObject contact = PrefabKit.Child(root, "Contact");
        // Only the tag is cleared; Child already gave Contact the root's Enemy layer, and it keeps
        // that layer.
        contact.tag = "Untagged";
        BoxCollider2D contactCollider = PrefabKit.Box(contact, 1.6f, 0.9f, true);
        EliteContactDamage contactDamage = contact.AddComponent<EliteContactDamage>();
        Wire.Set(contactDamage, "controller", controller);

        // The two guns sit on the nose line at x = -0.9, 0.3 above and 0.3 below centre.
        Transform[] firePoints =
        {
            PrefabKit.Child(root, "FirePoint_Top", -0.9f, 0.3f).transform,
            PrefabKit.Child(root, "FirePoint_Bottom", -0.9f, -0.3f).transform
        };

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "Body", 2f, 1.2f, out visualRoot);
        Wire.Set(eliteVisuals, "bodyRenderer", body);
        Wire.Set(eliteVisuals, "visualRoot", visualRoot.transform);
        Wire.Set(eliteVisuals, "closedIdleFrames", PrefabKit.Frames("EliteClosed", 4, 2f, 1.2f));
        // The open transition has 5 frames; the closed and open idle loops have 4 each, all at the
        // body's 2 by 1.2 size.
        Wire.Set(eliteVisuals, "openFrames", PrefabKit.Frames("EliteOpen", 5, 2f, 1.2f));
        Wire.Set(eliteVisuals, "openIdleFrames", PrefabKit.Frames("EliteOpenIdle", 4, 2f, 1.2f));

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.BigComposite, EnemyAudioCharacter.Elite);
        // This must follow Visuals, because it looks up the EnemyExplosionVisuals that Visuals
        // adds. Called first, it would find none.
        ExplosionPoints(root, 2f, 1.2f);

        // Health is given one collider of each kind, so it can tell which collider a hit arrived
        // on.
        Wire.Set(health, "bodyDamageColliders", new Collider2D[] { hullCollider });
        Wire.Set(health, "weakspotColliders", new Collider2D[] { weakspotCollider });
        Wire.Set(health, "contactColliders", new Collider2D[] { contactCollider });
        Wire.Set(health, "eliteVisuals", eliteVisuals);
        // Only the controller is disabled on death.
        WireHealth(root, health, visuals, controller);

        Wire.Set(controller, "health", health);
        Wire.Set(controller, "visuals", eliteVisuals);
        Wire.Set(controller, "firePoints", firePoints);
        Wire.Set(controller, "muzzleFlashPrefab", PrefabEffects.MuzzleFlash);

        Activator(root, controller);
        return root;
    }

    private static GameObject BuildEscalator()
    {
        GameObject root = Root("Enemy_Escalator", "escalator", EnemyCategory.Normal, false);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);
        PrefabKit.Box(root, 1.2f, 1.1f, true);

        EscalatorController controller = root.AddComponent<EscalatorController>();
        EscalatorHealth health = root.AddComponent<EscalatorHealth>();
        // The escalator's gun sits on the root itself, while the shooter's gun sits on a child.
        EscalatorGun gun = root.AddComponent<EscalatorGun>();
        EscalatorVisuals escalatorVisuals = root.AddComponent<EscalatorVisuals>();
        GameObject firePoint = PrefabKit.Child(root, "FirePoint", -0.7f, 0f);

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "BodySprite", 1.3f, 1.2f, out visualRoot);
        Wire.Set(escalatorVisuals, "bodyRenderer", body);
        Wire.Set(escalatorVisuals, "visualRoot", visualRoot.transform);
        // The closed sprite is 1.2 tall, while the transform and open frames are 1.4 tall, so the
        // sprite grows when the escalator opens.
        Wire.Set(escalatorVisuals, "closedSprite", PrefabKit.Blank("EscalatorClosed", 1.3f, 1.2f));
        Wire.Set(escalatorVisuals, "transformFrames", PrefabKit.Frames("EscalatorTransform", 6, 1.3f, 1.4f));
        Wire.Set(escalatorVisuals, "openIdleFrames", PrefabKit.Frames("EscalatorOpen", 4, 1.3f, 1.4f));
        Wire.Set(escalatorVisuals, "shockwavePrefab", PrefabEffects.Shockwave);

        Wire.Set(gun, "firePoint", firePoint.transform);
        Wire.Set(gun, "muzzleFlashPrefab", PrefabEffects.MuzzleFlash);

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Medium, EnemyAudioCharacter.Escalator);
        // The controller and the gun are disabled on death.
        WireHealth(root, health, visuals, controller, gun);

        Wire.Set(controller, "health", health);
        Wire.Set(controller, "gun", gun);
        Wire.Set(controller, "visuals", escalatorVisuals);

        Activator(root, controller);
        return root;
    }

    /// <summary>
    /// The command ship: hull trigger on the root, MiniBossVisuals on its sprite child, a contact
    /// trigger, the BossBeam (pointing left, off until fired), blaster points and the drone spawner.
    /// </summary>
    private static GameObject BuildCommandShip()
    {
        // The id is "miniboss", and its profile uses the Boss category.
        GameObject root = Root("Enemy_CommandShip", "miniboss", EnemyCategory.Boss, false);
        PrefabKit.Body(root, RigidbodyType2D.Dynamic);
        // The hull trigger on the root is 3 by 1.6. The sprite below is slightly larger at 3.2 by
        // 1.8.
        PrefabKit.Box(root, 3f, 1.6f, true);

        MiniBossController controller = root.AddComponent<MiniBossController>();
        MiniBossHealth health = root.AddComponent<MiniBossHealth>();

        // BodySprite is not used here. The Visual child holds the renderer and is passed to
        // Visuals as the visual root, so DamageLayer ends up under Visual.
        GameObject visual = PrefabKit.Child(root, "Visual");
        SpriteRenderer body = PrefabKit.Renderer(visual, PrefabKit.Blank("CommandShip", 3.2f, 1.8f), 20);
        Reporter(visual, root);
        MiniBossVisuals bossVisuals = visual.AddComponent<MiniBossVisuals>();
        // The phase-2 overlay uses sorting order 22, above the body's 20.
        GameObject overlay = PrefabKit.SpriteChild(visual, "Phase2Overlay", 3.2f, 1.8f, 22).gameObject;
        GameObject bossSmoke = PrefabKit.Child(visual, "Smoke", 0.5f, 0.4f);
        // The smoke ParticleSystem is added with default settings.
        bossSmoke.AddComponent<ParticleSystem>();
        Wire.Set(bossVisuals, "bodyRenderer", body);
        Wire.Set(bossVisuals, "visualRoot", visual.transform);
        Wire.Set(bossVisuals, "phase1IdleFrames", PrefabKit.Frames("BossP1Idle", 4, 3.2f, 1.8f));
        Wire.Set(bossVisuals, "phase1LaserChargeFrames", PrefabKit.Frames("BossP1Charge", 4, 3.2f, 1.8f));
        Wire.Set(bossVisuals, "phase2IdleFrames", PrefabKit.Frames("BossP2Idle", 4, 3.2f, 1.8f));
        Wire.Set(bossVisuals, "phase2LaserChargeFrames", PrefabKit.Frames("BossP2Charge", 4, 3.2f, 1.8f));
        Wire.Set(bossVisuals, "phaseTransitionFrames", PrefabKit.Frames("BossTransition", 6, 3.2f, 1.8f));
        Wire.Set(bossVisuals, "phase2OverlayObject", overlay);
        Wire.Set(bossVisuals, "smokeRoot", bossSmoke);

        GameObject contact = PrefabKit.Child(root, "Contact");
        // Contact is 2.8 by 1.4, just inside the hull. Its tag is the default Untagged, and it
        // keeps the root's Enemy layer.
        PrefabKit.Box(contact, 2.8f, 1.4f, true);
        MiniBossContactDamage contactDamage = contact.AddComponent<MiniBossContactDamage>();

        // The beam runs from the nose to about 19 units left; untagged, so bullets pass through it.
        GameObject beamObject = PrefabKit.Child(root, "BossBeam", -10.6f, 0f);
        SpriteRenderer beamRenderer = PrefabKit.Renderer(beamObject, PrefabKit.Blank("BossBeam", 19f, 0.5f), 25);
        BoxCollider2D beamCollider = PrefabKit.Box(beamObject, 19f, 0.5f, true);
        BossBeam beam = beamObject.AddComponent<BossBeam>();
        Wire.Set(beam, "beamRenderer", beamRenderer);
        Wire.Set(beam, "beamCollider", beamCollider);
        // The beam object is saved inactive in the prefab, so every instance starts with the beam
        // off.
        beamObject.SetActive(false);

        Transform[] blasters =
        {
            PrefabKit.Child(root, "Blaster_Top", -1.4f, 0.5f).transform,
            PrefabKit.Child(root, "Blaster_Bottom", -1.4f, -0.5f).transform
        };

        GameObject spawnerObject = PrefabKit.Child(root, "DroneSpawner");
        MiniBossDroneSpawner spawner = spawnerObject.AddComponent<MiniBossDroneSpawner>();
        Wire.Set(spawner, "dronePrefab", Drone);
        // The spawn points are 1.4 above and below centre, outside the 1.6-tall hull whose
        // half-height is 0.8, and 1.5 to the left.
        Wire.Set(spawner, "spawnPoints", new Transform[]
        {
            PrefabKit.Child(spawnerObject, "SpawnPoint_Top", -1.5f, 1.4f).transform,
            PrefabKit.Child(spawnerObject, "SpawnPoint_Bottom", -1.5f, -1.4f).transform
        });

        EnemyVisualController visuals = Visuals(root, body, visual, EnemyExplosionSize.BigComposite, EnemyAudioCharacter.MiniBoss);
        ExplosionPoints(root, 3f, 1.6f);

        // The controller and contact damage are disabled on death. The beam and the spawner are
        // not in the list.
        WireHealth(root, health, visuals, controller, contactDamage);

        Wire.Set(controller, "health", health);
        Wire.Set(controller, "visuals", bossVisuals);
        Wire.Set(controller, "droneSpawner", spawner);
        Wire.Set(controller, "contactDamage", contactDamage);
        Wire.Set(controller, "beam", beam);
        // The controller also gets the identity directly, which the other controllers here do not.
        Wire.Set(controller, "enemyIdentity", root.GetComponent<EnemyIdentity>());
        Wire.Set(controller, "blasterPoints", blasters);

        Activator(root, controller);
        return root;
    }

    /// <summary>A kinematic mine: the root trigger takes bullets, the TriggerZone child arms it.</summary>
    private static GameObject BuildMine()
    {
        GameObject root = Root("Enemy_Mine", "mine", EnemyCategory.Weak, true);
        PrefabKit.Body(root, RigidbodyType2D.Kinematic);
        // The root trigger has radius 0.4 for bullet hits. The zone below uses radius 2, five
        // times wider.
        PrefabKit.Circle(root, 0.4f, true);

        Mine mine = root.AddComponent<Mine>();

        GameObject zone = PrefabKit.Child(root, "TriggerZone");
        zone.tag = "Untagged";
        PrefabKit.Circle(zone, 2f, true);
        MineTriggerZone trigger = zone.AddComponent<MineTriggerZone>();
        Wire.Set(trigger, "mine", mine);

        GameObject visualRoot;
        // The mine gets a body sprite but no Visuals or WireHealth call. It has no hit flash,
        // decals or idle audio, and uses its own explosionFxPrefab instead.
        SpriteRenderer body = BodySprite(root, "Body", 0.8f, 0.8f, out visualRoot);

        Wire.Set(mine, "enemyIdentity", root.GetComponent<EnemyIdentity>());
        // 1 << 6 gives the mask 64, which selects only the player layer.
        Wire.Set(mine, "playerMask", (LayerMask)(1 << PrefabKit.PlayerLayer));
        Wire.Set(mine, "explosionSoundSize", ExplosionSize.Medium);
        Wire.Set(mine, "spriteRenderer", body);
        Wire.Set(mine, "idleFrames", PrefabKit.Frames("MineIdle", 2, 0.8f, 0.8f));
        Wire.Set(mine, "activationFrames", PrefabKit.Frames("MineArming", 4, 0.8f, 0.8f));
        Wire.Set(mine, "explosionFxPrefab", PrefabEffects.MineExplosion);

        // The activator keeps the mine and its zone off until it scrolls in, then reports it.
        Activator(root);
        return root;
    }

    /// <summary>
    /// The gun turret: hull trigger on the root, a Barrel with its FirePoint that turns to the aim,
    /// and a large TriggerZone (ahead of and below it) that reports the ship to the gun.
    /// </summary>
    private static GameObject BuildGunTurret()
    {
        // The gun turret gets no Rigidbody2D; its only hull collider is this trigger box on the
        // root.
        GameObject root = Root("Enemy_Turret", "turret", EnemyCategory.Turret, false);
        PrefabKit.Box(root, 1f, 0.8f, true);

        TurretHealth health = root.AddComponent<TurretHealth>();
        TurretGunController gun = root.AddComponent<TurretGunController>();

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "Base", 1f, 0.8f, out visualRoot);
        // The barrel is a child of the root, not of VisualRoot. It sits at (0, -0.1) with sorting
        // order 21. The fire point is 0.6 along the barrel's local x, so rotating the barrel
        // swings the fire point with it.
        GameObject barrel = PrefabKit.SpriteChild(root, "Barrel", 0.9f, 0.25f, 21, 0f, -0.1f).gameObject;
        GameObject firePoint = PrefabKit.Child(barrel, "FirePoint", 0.6f, 0f);

        GameObject zone = PrefabKit.Child(root, "TriggerZone");
        zone.tag = "Untagged";
        // The 16 by 9 box is offset (-5, -4.4), so it covers x from -13 to 3 and y from -8.9 to
        // 0.1 around the turret, mostly ahead of it and below it.
        PrefabKit.Box(zone, 16f, 9f, true, -5f, -4.4f);
        TurretTriggerZone trigger = zone.AddComponent<TurretTriggerZone>();
        Wire.Set(trigger, "turret", gun);

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Medium, EnemyAudioCharacter.Turret);
        // Only the gun is disabled on death, and the activator enables only the gun.
        WireHealth(root, health, visuals, gun);

        Wire.Set(gun, "health", health);
        Wire.Set(gun, "firePoint", firePoint.transform);
        Wire.Set(gun, "barrel", barrel.transform);

        Activator(root, gun);
        return root;
    }

    /// <summary>
    /// The laser turret for the cave ceiling: fires TurretBeam straight down once per pass while
    /// the ship is in its LaserZone and under its FireOrigin.
    /// </summary>
    private static GameObject BuildLaserTurret()
    {
        // The laser turret shares the id "turret" and the Turret category with the gun turret, so
        // neither identity nor profile tells them apart.
        GameObject root = Root("Enemy_LaserTurret", "turret", EnemyCategory.Turret, false);
        PrefabKit.Box(root, 1f, 0.8f, true);

        TurretHealth health = root.AddComponent<TurretHealth>();

        GameObject visualRoot;
        SpriteRenderer body = BodySprite(root, "Base", 1f, 0.8f, out visualRoot);
        // FireOrigin is 0.45 below centre, just under the base, whose half-height is 0.4.
        GameObject fireOrigin = PrefabKit.Child(root, "FireOrigin", 0f, -0.45f);

        GameObject zone = PrefabKit.Child(root, "LaserZone");
        zone.tag = "Untagged";
        // The 3 by 9 box is offset (0, -4.4), so it covers x from -1.5 to 1.5 and y from -8.9 to
        // 0.1, a column straight beneath the turret.
        PrefabKit.Box(zone, 3f, 9f, true, 0f, -4.4f);
        // TurretLaser lives on the zone object, not the root, and reaches health, renderer and
        // fire origin through the fields wired below.
        TurretLaser laser = zone.AddComponent<TurretLaser>();
        Wire.Set(laser, "aimMode", TurretLaser.AimMode.Down);
        Wire.Set(laser, "health", health);
        Wire.Set(laser, "beamPrefab", PrefabEffects.TurretBeam);
        Wire.Set(laser, "fireOrigin", fireOrigin.transform);
        Wire.Set(laser, "turretRenderer", body);
        Wire.Set(laser, "playerMask", (LayerMask)(1 << PrefabKit.PlayerLayer));

        EnemyVisualController visuals = Visuals(root, body, visualRoot, EnemyExplosionSize.Medium, EnemyAudioCharacter.Turret);
        // The laser component is both disabled on death and enabled by the activator.
        WireHealth(root, health, visuals, laser);

        Activator(root, laser);
        return root;
    }

    /// <summary>Pooled by EnemyBulletPool; untagged so the ship's bullets pass it.</summary>
    private static EnemyBullet BuildEnemyBullet()
    {
        // The bullet skips Root, so it has no EnemyIdentity, no EnemyProfile and no Enemy tag, and
        // it sits on layer 10.
        GameObject root = EngineHost.CreatePrefab("EnemyBullet");
        root.layer = PrefabKit.EnemyBulletLayer;
        PrefabKit.Body(root, RigidbodyType2D.Kinematic);
        // The hit circle has radius 0.12, smaller than its 0.3 by 0.15 sprite, which draws at
        // sorting order 50.
        PrefabKit.Circle(root, 0.12f, true);
        PrefabKit.SpriteChild(root, "Sprite", 0.3f, 0.15f, 50);

        EnemyBullet bullet = root.AddComponent<EnemyBullet>();
        // 1 << 8 gives the mask 256, which selects only the cave wall layer.
        Wire.Set(bullet, "obstacleLayers", (LayerMask)(1 << PrefabKit.CaveWallLayer));
        Wire.Set(bullet, "impactFxPrefab", PrefabEffects.Impact);
        return bullet;
    }

    // ---- shared parts ----

    private static GameObject Root(string name, string enemyId, EnemyCategory category, bool weak)
    {
        GameObject root = EngineHost.CreatePrefab(name);
        // The tag and layer are set before any child is made, so every later Child copies the
        // Enemy layer.
        PrefabKit.Tag(root, PrefabKit.EnemyTag, PrefabKit.EnemyLayer);

        EnemyIdentity identity = root.AddComponent<EnemyIdentity>();
        Wire.Set(identity, "enemyId", enemyId);

        EnemyProfile profile = root.AddComponent<EnemyProfile>();
        // The profile's fields are set directly, while the identity's id goes through Wire.Set.
        profile.category = category;
        profile.isWeak = weak;
        return root;
    }

    /// <summary>VisualRoot with the body sprite, which also reports the enemy's visibility.</summary>
    private static SpriteRenderer BodySprite(GameObject root, string name, float w, float h, out GameObject visualRoot)
    {
        visualRoot = PrefabKit.Child(root, "VisualRoot");
        // VisualRoot and the body sprite are untagged, but through Child they still carry the
        // root's Enemy layer.
        visualRoot.tag = "Untagged";
        // Every body made here uses sorting order 20, and the other sprites are placed above or
        // below that.
        SpriteRenderer body = PrefabKit.SpriteChild(visualRoot, name, w, h, 20);
        body.gameObject.tag = "Untagged";
        // The reporter sits on the renderer's object and points back to the root's identity.
        Reporter(body.gameObject, root);
        return body;
    }

    private static void Reporter(GameObject rendererObject, GameObject root)
    {
        EnemyVisibilityReporter reporter = rendererObject.AddComponent<EnemyVisibilityReporter>();
        Wire.Set(reporter, "enemyIdentity", root.GetComponent<EnemyIdentity>());
    }

    /// <summary>
    /// Hit flash, preplaced damage decals (light, medium, heavy) under a DamageLayer, the death
    /// explosion and the idle sound loop.
    /// </summary>
    /// <summary>The wiring every enemy health shares: its identity, its visuals and what stops on death.</summary>
    private static void WireHealth(GameObject root, Component health, EnemyVisualController visuals, params Behaviour[] disableOnDeath)
    {
        // Health is taken as a plain Component, because the health types differ from one enemy to
        // the next.
        Wire.Set(health, "enemyIdentity", root.GetComponent<EnemyIdentity>());
        Wire.Set(health, "visualController", visuals);
        // The params array is stored as given. An enemy built with no extra arguments gets an
        // empty array.
        Wire.Set(health, "behavioursToDisableOnDeath", disableOnDeath);
    }

    private static EnemyVisualController Visuals(GameObject root, SpriteRenderer body, GameObject visualRoot, EnemyExplosionSize size, EnemyAudioCharacter character)
    {
        // The three decals use sorting order 12, below the body's 20, at fixed offsets around the
        // centre.
        GameObject damageLayer = PrefabKit.Child(visualRoot, "DamageLayer");
        damageLayer.tag = "Untagged";
        SpriteRenderer light = PrefabKit.SpriteChild(damageLayer, "Decal_Light", 0.4f, 0.3f, 12, 0.2f, 0.1f);
        SpriteRenderer medium = PrefabKit.SpriteChild(damageLayer, "Decal_Medium", 0.45f, 0.35f, 12, -0.2f, -0.1f);
        SpriteRenderer heavy = PrefabKit.SpriteChild(damageLayer, "Decal_Heavy", 0.5f, 0.4f, 12, 0f, 0.15f);

        EnemyHitFlash flash = root.AddComponent<EnemyHitFlash>();
        // Only the body renderer is flashed; the overlays and child sprites are not.
        Wire.Set(flash, "targetRenderers", new SpriteRenderer[] { body });
        Wire.Set(flash, "flashMaterial", PrefabEffects.WhiteFlash);

        EnemyDamageVisuals damage = root.AddComponent<EnemyDamageVisuals>();
        Wire.Set(damage, "preplacedLightDecals", new SpriteRenderer[] { light });
        Wire.Set(damage, "preplacedMediumDecals", new SpriteRenderer[] { medium });
        Wire.Set(damage, "preplacedHeavyDecals", new SpriteRenderer[] { heavy });
        Wire.Set(damage, "damageLayer", damageLayer.transform);
        Wire.Set(damage, "referenceRenderer", body);

        EnemyExplosionVisuals explosion = root.AddComponent<EnemyExplosionVisuals>();
        // Only small and medium explosion prefabs are wired. The big points are added later by
        // ExplosionPoints.
        Wire.Set(explosion, "smallExplosionPrefab", PrefabEffects.SmallExplosion);
        Wire.Set(explosion, "mediumExplosionPrefab", PrefabEffects.MediumExplosion);

        EnemyVisualController controller = root.AddComponent<EnemyVisualController>();
        Wire.Set(controller, "hitFlash", flash);
        Wire.Set(controller, "damageVisuals", damage);
        Wire.Set(controller, "explosionVisuals", explosion);
        Wire.Set(controller, "deathExplosionSize", size);

        // The idle audio character comes from the caller; each builder passes its own.
        EnemyIdleAudio idle = root.AddComponent<EnemyIdleAudio>();
        Wire.Set(idle, "character", character);
        return controller;
    }

    private static void ExplosionPoints(GameObject root, float w, float h)
    {
        // For the Elite (2 by 1.2) the points are (-0.5, 0.24), (0.5, -0.24) and (0.2, 0.12),
        // scattered across the hull.
        Transform[] points =
        {
            PrefabKit.Child(root, "ExplosionPoint_1", -w * 0.25f, h * 0.2f).transform,
            PrefabKit.Child(root, "ExplosionPoint_2", w * 0.25f, -h * 0.2f).transform,
            PrefabKit.Child(root, "ExplosionPoint_3", w * 0.1f, h * 0.1f).transform
        };
        // GetComponent requires Visuals to have run on this root already.
        Wire.Set(root.GetComponent<EnemyExplosionVisuals>(), "bigExplosionPoints", points);
    }

    /// <summary>Keeps the enemy's brain off until it is about to scroll into view.</summary>
    private static void Activator(GameObject root, params Behaviour[] brains)
    {
        EnemyProximityActivator activator = root.AddComponent<EnemyProximityActivator>();
        Wire.Set(activator, "enemyIdentity", root.GetComponent<EnemyIdentity>());
        // Only the behaviours passed in are given to the activator; anything left out is not part
        // of its list.
        Wire.Set(activator, "enableBehaviours", brains);
    }
}
