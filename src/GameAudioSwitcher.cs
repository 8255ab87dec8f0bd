/*
 * Switches music between a gameplay track and a panel track as an overlay panel opens and closes,
 * and separately plays one scene track at start. The panel switcher polls the panel's active state
 * each frame and calls PlayMusic only when it differs from lastPanelOpen. The Notify methods set
 * that same flag directly, so a later poll of a matching panel state does not play the track
 * again. Every PlayMusic call is skipped while GameAudioManager.I is null.
 */
using UnityEngine;

public class GameAudioPanelMusicSwitcher : MonoBehaviour
{
    [Header("Panel")]
    [Tooltip("Панель улучшений / меню, которая открывается поверх игры.")]
    [SerializeField] private GameObject menuPanel;

    [Header("Music")]
    [SerializeField] private GameMusicType gameplayMusic = GameMusicType.Level;
    [SerializeField] private GameMusicType panelMusic = GameMusicType.Menu;
    [SerializeField] private float fadeTime = 0.35f;

    [Header("Behaviour")]
    [SerializeField] private bool playGameplayMusicOnStart = true;

    private bool lastPanelOpen;

    private void Start()
    {
        // The state is recorded even when no manager exists, so the first Update compares against
        // the real starting state instead of false and does not switch for a panel that was
        // already open.
        lastPanelOpen = IsPanelOpen();

        if (GameAudioManager.I == null)
            return;

        if (lastPanelOpen)
        {
            GameAudioManager.I.PlayMusic(panelMusic, fadeTime);
        }
        else if (playGameplayMusicOnStart)
        {
            GameAudioManager.I.PlayMusic(gameplayMusic, fadeTime);
        }
    }

    private void Update()
    {
        // Without a panel only the Notify methods switch music, so there is nothing to poll.
        if (menuPanel == null)
            return;

        bool panelOpen = IsPanelOpen();

        if (panelOpen == lastPanelOpen)
            return;

        // The flag is updated before the manager check, so a change seen while no manager exists
        // is consumed and not replayed on a later frame.
        lastPanelOpen = panelOpen;

        if (GameAudioManager.I == null)
            return;

        if (panelOpen)
        {
            GameAudioManager.I.PlayMusic(panelMusic, fadeTime);
        }
        else
        {
            GameAudioManager.I.PlayMusic(gameplayMusic, fadeTime);
        }
    }

    /// <summary>
    /// Вызывать на кнопке, которая открывает панель улучшений.
    /// </summary>
    public void NotifyPanelOpened()
    {
        lastPanelOpen = true;

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayMusic(panelMusic, fadeTime);
        }
    }

    /// <summary>
    /// Вызывать на кнопке закрытия панели, если menuPanel не назначена / неудобна.
    /// </summary>
    public void NotifyPanelClosed()
    {
        lastPanelOpen = false;

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayMusic(gameplayMusic, fadeTime);
        }
    }

    private bool IsPanelOpen()
    {
        // A missing panel counts as closed, so Start picks the gameplay track when no panel is
        // assigned.
        return menuPanel != null && menuPanel.activeInHierarchy;
    }
}

public sealed class GameAudioSceneMusic : MonoBehaviour
{
    [SerializeField] private GameMusicType musicType = GameMusicType.Level;
    [SerializeField] private float fadeTime = 0.45f;

    private void Start()
    {
        if (GameAudioManager.I == null)
        {
            Debug.LogWarning("[GameAudioSceneMusic] No GameAudioManager found in scene.");
            return;
        }

        GameAudioManager.I.PlayMusic(musicType, fadeTime);
    }
}
