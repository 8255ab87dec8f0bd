using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Кнопка выхода из игры.
/// </summary>
public class QuitGameButton : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private Button quitButton;
    [SerializeField] private GameObject webGlMessageRoot;
    [SerializeField] private TMP_Text webGlMessageText;

    [Header("Text")]
    [SerializeField] private string webGlMessage = "Закройте вкладку браузера, чтобы выйти из игры.";

    [Header("Editor")]
    [SerializeField] private bool logInEditor = true;

    private void Awake()
    {
        if (quitButton == null)
            quitButton = GetComponent<Button>();

        if (webGlMessageRoot != null)
            webGlMessageRoot.SetActive(false);
    }

    /// <summary>
    /// The listener is added on enable and removed on disable so toggling the object never
    /// registers it twice.
    /// </summary>
    private void OnEnable()
    {
        if (quitButton != null)
            quitButton.onClick.AddListener(QuitGame);
    }

    private void OnDisable()
    {
        if (quitButton != null)
            quitButton.onClick.RemoveListener(QuitGame);
    }

    public void QuitGame()
    {
        if (logInEditor)
            Debug.Log("[QuitGameButton] Application.Quit()", this);

#if UNITY_WEBGL && !UNITY_EDITOR
        // A browser build cannot close itself, so the player is told to close the tab.
        ShowWebGlMessage();
#endif

        // In the editor and in a browser this call does nothing.
        Application.Quit();
    }

    /// <summary>
    /// Shows the tab-closing message text; if there is no message root, it is only logged.
    /// </summary>
    private void ShowWebGlMessage()
    {
        if (webGlMessageText != null)
            webGlMessageText.text = webGlMessage;

        if (webGlMessageRoot != null)
            webGlMessageRoot.SetActive(true);
        else
            Debug.Log("[QuitGameButton] " + webGlMessage, this);
    }
}
