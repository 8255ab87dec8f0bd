/*
 * A single button that switches either music or sound effects on and off through the shared
 * GameAudioManager instance, chosen by toggleType. Awake finds the button and hooks up the click
 * handler. Each click asks the manager to flip the matching mute flag and then calls Refresh.
 * Refresh reads the flag back and sets the label and icon to match. Refresh also runs on every
 * enable, so the button catches changes made while it was hidden.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One-button audio toggle.
/// Put one copy in Music panel and one copy in Sounds panel.
///
/// Music version:
/// - toggles music only;
/// - changes text to Music: ON / Music: OFF;
/// - optionally changes icon sprite.
///
/// Sounds version:
/// - toggles SFX only;
/// - changes text to Sounds: ON / Sounds: OFF;
/// - optionally changes icon sprite.
/// </summary>
public class AudioToggleButtonUI : MonoBehaviour
{
    private enum ToggleType
    {
        Music,
        Sounds
    }

    [Header("Type")]
    [SerializeField] private ToggleType toggleType = ToggleType.Sounds;

    [Header("Button")]
    [SerializeField] private Button button;

    [Header("Optional Visuals")]
    [SerializeField] private TMP_Text label;
    [SerializeField] private Image icon;
    [SerializeField] private Sprite onSprite;
    [SerializeField] private Sprite offSprite;

    [Header("Text")]
    [SerializeField] private string musicOnText = "Music: ON";
    [SerializeField] private string musicOffText = "Music: OFF";
    [SerializeField] private string soundsOnText = "Sounds: ON";
    [SerializeField] private string soundsOffText = "Sounds: OFF";

    private void Awake()
    {
        if (button == null)
            button = GetComponent<Button>();

        if (button != null)
        {
            // Removing before adding keeps exactly one OnClicked listener, even if the same
            // handler was already registered on this button.
            button.onClick.RemoveListener(OnClicked);
            button.onClick.AddListener(OnClicked);
        }

        // Does nothing while GameAudioManager.I is null. The OnEnable call runs the same update
        // again.
        Refresh();
    }

    private void OnEnable()
    {
        Refresh();
    }

    private void OnClicked()
    {
        if (GameAudioManager.I == null)
            return;

        if (toggleType == ToggleType.Music)
        {
            GameAudioManager.I.PlayUIButtonClick();
            GameAudioManager.I.ToggleMusicMuted();
        }
        else
        {
            // The click sound plays only while SFX is still audible. Muting gives one last click,
            // and unmuting is silent because the check runs before the toggle.
            if (!GameAudioManager.I.IsSfxMuted)
                GameAudioManager.I.PlayUIButtonClick();

            GameAudioManager.I.ToggleSfxMuted();
        }

        // Refresh runs after the toggle so the visuals show the new state, not the old one.
        Refresh();
    }

    public void Refresh()
    {
        if (GameAudioManager.I == null)
            return;

        bool isOn;

        if (toggleType == ToggleType.Music)
            isOn = !GameAudioManager.I.IsMusicMuted;
        else
            isOn = !GameAudioManager.I.IsSfxMuted;

        if (label != null)
        {
            if (toggleType == ToggleType.Music)
                label.text = isOn ? musicOnText : musicOffText;
            else
                label.text = isOn ? soundsOnText : soundsOffText;
        }

        // A sprite is swapped only when the one for the current state is assigned. If the matching
        // sprite is null, the icon keeps whatever it showed before.
        if (icon != null)
        {
            if (isOn && onSprite != null)
                icon.sprite = onSprite;
            else if (!isOn && offSprite != null)
                icon.sprite = offSprite;
        }
    }
}
