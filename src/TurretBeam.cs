using UnityEngine;

/// <summary>
/// Beam of the laser turret. TurretLaser places, turns and scales it, then calls Activate; the beam
/// damages the ship at most once per firing, tells the turret about the hit and hides itself when
/// its duration runs out.
/// </summary>
public class TurretBeam : MonoBehaviour
{
    private TurretLaser owner;
    private int damage;
    private float disableAt;
    private bool hitDone;
    private bool audioStarted;

    /// <summary>
    /// Damage is at least 1 and the lifetime at least 0.01 s, as with BossBeam.
    /// </summary>
    public void Activate(TurretLaser turretOwner, int dmg, float durationSeconds)
    {
        owner = turretOwner;
        damage = Mathf.Max(1, dmg);
        disableAt = Time.time + Mathf.Max(0.01f, durationSeconds);
        hitDone = false;

        gameObject.SetActive(true);

        // Flag pairs this start with one stop, so the OnDisable right after TurretLaser creates
        // the beam does not cut another enemy's laser sound.
        audioStarted = true;
        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyLaser();
    }

    private void OnDisable()
    {
        if (!audioStarted)
            return;

        audioStarted = false;

        if (GameAudioManager.I != null)
            GameAudioManager.I.StopEnemyLaser(0.08f);
    }

    private void Update()
    {
        if (Time.time < disableAt)
            return;

        gameObject.SetActive(false);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryDamage(other);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        TryDamage(other);
    }

    /// <summary>
    /// One hit per firing; how many firings may hit per pass is TurretLaser's own limit, counted
    /// through NotifyBeamHit.
    /// </summary>
    private void TryDamage(Collider2D other)
    {
        if (hitDone)
            return;

        Transform root = other.transform.root;
        if (root == null || !root.CompareTag("Player"))
            return;

        PlayerHealth playerHealth = root.GetComponent<PlayerHealth>();
        if (playerHealth == null)
            return;

        hitDone = true;
        playerHealth.TakeDamage(damage);

        if (owner != null)
            owner.NotifyBeamHit();
    }
}
