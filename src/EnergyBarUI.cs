/*
 * Shows a PlayerEnergy's current and maximum values as an Image fill amount and an optional
 * "current/max" label. On Awake and OnEnable it searches the scene, inactive objects included, for
 * the energy component and subscribes to its change event; OnDisable unsubscribes. While none is
 * found, Update retries the search on an interval of unscaled time. Every path ends in Refresh,
 * which reads CurrentEnergy and MaxEnergy directly and ignores the event's arguments.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class EnergyBarUI : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Image fillImage;
    [SerializeField] private TMP_Text valueText;

    [Header("Auto-find")]
    [SerializeField] private PlayerEnergy energy;

    [SerializeField] private float refetchInterval = 0.25f;
    /// <summary>
    /// Deadline compared against Time.unscaledTime, so the retry keeps running while Time.timeScale
    /// is 0.
    /// </summary>
    private float nextRefetchUnscaled;

    private void Awake()
    {
        if (fillImage == null) fillImage = GetComponent<Image>();
        TryFindEnergy(force: true);
        Refresh();
    }

    private void OnEnable()
    {
        TryFindEnergy(force: true);
        Refresh();
    }

    private void OnDisable()
    {
        Unhook();
    }

    private void Update()
    {
        if (energy == null && Time.unscaledTime >= nextRefetchUnscaled)
        {
            nextRefetchUnscaled = Time.unscaledTime + refetchInterval;
            TryFindEnergy(force: false);
            Refresh();
        }
    }

    private void TryFindEnergy(bool force)
    {
        // force is true from Awake and OnEnable, so the handler is re-hooked after OnDisable even
        // when a reference is still held.
        if (!force && energy != null) return;

        PlayerEnergy found = FindFirstObjectByType<PlayerEnergy>(FindObjectsInactive.Include);

        if (found == null) return;

        // The same instance is hooked again, since OnDisable unhooked it; Hook removes the handler
        // first, so it keeps one subscription per instance.
        if (energy != found) Unhook();

        energy = found;
        Hook();
    }

    private void Hook()
    {
        if (energy == null)
        {
            return;
        }

        energy.OnEnergyChanged -= OnEnergyChanged;
        energy.OnEnergyChanged += OnEnergyChanged;
    }

    private void Unhook()
    {
        if (energy == null)
        {
            return;
        }

        energy.OnEnergyChanged -= OnEnergyChanged;
    }

    private void OnEnergyChanged(float cur, float max)
    {
        Refresh();
    }

    private void Refresh()
    {
        if (fillImage == null)
        {
            return;
        }

        float ratio = 0f;

        // A zero or negative maximum leaves the ratio at 0, which shows an empty bar instead of
        // dividing by zero.
        if (energy != null && energy.MaxEnergy > 0f)
        {
            ratio = energy.CurrentEnergy / energy.MaxEnergy;
        }

        // For example, 30 of 120 gives 0.25; current above max clamps to a full bar.
        fillImage.fillAmount = Mathf.Clamp01(ratio);

        if (valueText != null)
        {
            if (energy == null)
            {
                valueText.text = "--/--";
            }
            else
            {
                // Both values are rounded for display, so 37.6 of 100 shows as "38/100".
                valueText.text = $"{Mathf.RoundToInt(energy.CurrentEnergy)}/{Mathf.RoundToInt(energy.MaxEnergy)}";
            }
        }
    }
}
