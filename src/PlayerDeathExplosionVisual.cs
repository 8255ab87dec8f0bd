/*
 * Plays a one-shot flipbook explosion on the first frame the player's PlayerHealth reports death
 * and stops the optional smoke particles. After hideShipPartsDelay seconds it deactivates the
 * listed ship visuals. deathHandled limits the death sequence to once per component lifetime,
 * while the preview key or PreviewExplosion can replay just the explosion at any time. An object
 * is never hidden if it is the explosion or one of its parents.
 */
using UnityEngine;

public class PlayerDeathExplosionVisual : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerHealth health;

    [Tooltip("Объект DeathFx. Он НЕ должен выключаться при смерти.")]
    [SerializeField] private GameObject explosionRoot;

    [SerializeField] private Transform explosionPoint;
    [SerializeField] private SpriteFlipbookOneShot finalExplosion;

    [Header("Behaviour")]
    [SerializeField] private bool hideShipPartsOnDeath = true;
    [SerializeField] private float hideShipPartsDelay = 0.08f;
    [SerializeField] private bool placeExplosionAtPoint = true;

    [Header("Objects To Hide On Death")]
    [Tooltip("Сюда кидаем только визуальные части корабля. НЕ кидай сюда VisualRoot целиком и НЕ кидай DeathFx.")]
    [SerializeField] private GameObject[] objectsToHideOnDeath;

    [Header("Optional FX To Stop")]
    [SerializeField] private ParticleSystem smokeLight;
    [SerializeField] private ParticleSystem smokeHeavy;

    [Header("Debug")]
    [SerializeField] private bool allowPreviewKey = true;
    [SerializeField] private KeyCode previewKey = KeyCode.Alpha7;

    private bool deathHandled;
    private float hideTimer = -1f;

    private void Awake()
    {
        CacheRefsIfNeeded();

        // The explosion is stopped and hidden at start, so it shows only when played.
        if (finalExplosion != null)
            finalExplosion.StopAndHide();
    }

    private void Update()
    {
        if (allowPreviewKey && Input.GetKeyDown(previewKey))
            PreviewExplosion();

        // Death is checked every frame rather than by event. deathHandled stops the sequence from
        // repeating, and nothing here clears it.
        if (!deathHandled && health != null && health.IsDead)
            HandleDeathExplosion();

        // A hideTimer of -1 means no countdown. When it reaches 0 or below it goes back to -1, so
        // hiding runs once per death. The flag is checked again at that moment.
        if (hideTimer >= 0f)
        {
            hideTimer -= Time.deltaTime;

            if (hideTimer <= 0f)
            {
                hideTimer = -1f;

                if (hideShipPartsOnDeath)
                    HideShipParts();
            }
        }
    }

    /// <summary>
    /// The preview plays only the explosion. It does not set deathHandled, stop smoke or hide ship
    /// parts.
    /// </summary>
    public void PreviewExplosion()
    {
        CacheRefsIfNeeded();
        PlayExplosion();
    }

    private void HandleDeathExplosion()
    {
        deathHandled = true;

        if (smokeLight != null)
            smokeLight.Stop(false);

        if (smokeHeavy != null)
            smokeHeavy.Stop(false);

        PlayExplosion();

        if (hideShipPartsOnDeath)
            hideTimer = hideShipPartsDelay;
    }

    private void PlayExplosion()
    {
        if (finalExplosion == null)
            return;

        // The root is activated first, because an inactive parent would keep the flipbook
        // invisible even after the flipbook itself is activated.
        if (explosionRoot != null)
            explosionRoot.SetActive(true);

        if (placeExplosionAtPoint && explosionPoint != null)
        {
            finalExplosion.transform.position = explosionPoint.position;
            finalExplosion.transform.rotation = explosionPoint.rotation;
        }

        finalExplosion.gameObject.SetActive(true);
        finalExplosion.PlayFromStart();
    }

    private void HideShipParts()
    {
        if (objectsToHideOnDeath == null)
            return;

        for (int i = 0; i < objectsToHideOnDeath.Length; i++)
        {
            var obj = objectsToHideOnDeath[i];
            if (obj == null)
                continue;

            // IsChildOf matches descendants at any depth, so hiding such an object would also
            // deactivate the explosion.
            if (WouldHideExplosion(obj))
            {
                Debug.LogWarning(
                    "[PlayerDeathExplosionVisual] Skip hiding " + obj.name + ", because it would hide the explosion too.",
                    obj
                );
                continue;
            }

            obj.SetActive(false);
        }
    }

    private bool WouldHideExplosion(GameObject candidate)
    {
        if (candidate == null || finalExplosion == null)
            return false;

        var explosionTransform = finalExplosion.transform;
        var candidateTransform = candidate.transform;

        return explosionTransform == candidateTransform ||
               explosionTransform.IsChildOf(candidateTransform);
    }

    private void CacheRefsIfNeeded()
    {
        if (health == null)
            health = GetComponent<PlayerHealth>();

        // If no root is assigned, the explosion's direct parent is used.
        if (explosionRoot == null && finalExplosion != null && finalExplosion.transform.parent != null)
            explosionRoot = finalExplosion.transform.parent.gameObject;
    }
}
