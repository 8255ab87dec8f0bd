/*
 * Loads per-language key/value tables from a JSON file in StreamingAssets and serves translated
 * strings to the rest of the game through a static singleton. Awake keeps the first instance and
 * picks a start language from saved prefs, the Inspector default or the system language. It then
 * starts a coroutine that reads and parses the file; until that finishes the tables are empty and
 * lookups return fallbacks. The end of loading and each real language switch raise the static
 * LanguageChanged event, which UI components use to re-read their text. A chosen language is
 * written to PlayerPrefs so it is picked again on the next start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class LocalizationManager : MonoBehaviour
{
    [Header("File")]
    [SerializeField] private string fileName = "localization.json";

    [Header("Language")]
    [Tooltip("auto / en / ru")]
    [SerializeField] private string defaultLanguage = "auto";

    [SerializeField] private bool dontDestroyOnLoad = true;

    [Header("Debug")]
    [SerializeField] private bool logLoading = true;
    [SerializeField] private bool logMissingKeys;

    /// <summary>
    /// Maps a normalized language code to its key-to-text dictionary; ParseJson fills it and each
    /// load clears it first.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> table =
        new Dictionary<string, Dictionary<string, string>>();

    /// <summary>
    /// Language codes in the order they first appear in the JSON; ToggleLanguage and
    /// GetNextLanguageCode step through this order.
    /// </summary>
    private readonly List<string> availableLanguages = new List<string>();

    private bool loaded;

    private string currentLanguage = "en";
    private const string LanguagePrefsKey = "STARBORN_BREAKER_LANGUAGE";

    public static LocalizationManager Instance { get; private set; }
    public static event Action LanguageChanged;

    public string CurrentLanguage => currentLanguage;
    public bool IsLoaded => loaded;
    public IReadOnlyList<string> AvailableLanguages => availableLanguages;

    private void Awake()
    {
        // A second manager, for example from reloading a scene that contains one, destroys its own
        // object so Instance and the loaded tables stay with the first.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (dontDestroyOnLoad)
            DontDestroyOnLoad(gameObject);

        currentLanguage = ResolveStartLanguage();
        StartCoroutine(LoadLocalizationRoutine());
    }

    /// <summary>
    /// Works without a manager: it returns the fallback, or the key itself when the fallback is
    /// empty, so missing setup shows the key rather than blank text.
    /// </summary>
    public static string T(string key, string fallback = "")
    {
        if (Instance == null)
        {
            return string.IsNullOrEmpty(fallback) ? key : fallback;
        }

        return Instance.GetText(key, fallback);
    }

    public static string Format(string key, string fallback, params object[] args)
    {
        string text = T(key, fallback);

        // A translation with malformed placeholders, such as an unmatched brace, makes
        // string.Format throw, so the unformatted text is returned instead.
        try
        {
            return string.Format(text, args);
        }
        catch
        {
            return text;
        }
    }

    public void SetLanguage(string languageCode)
    {
        languageCode = NormalizeLanguage(languageCode);

        // An unknown code becomes en if en is loaded; otherwise it becomes the current language,
        // and the equality check below then returns without saving or notifying.
        if (!HasLanguage(languageCode))
        {
            if (logLoading)
                Debug.LogWarning($"[Localization] Language not found in JSON: {languageCode}. Fallback to en.");

            languageCode = HasLanguage("en") ? "en" : currentLanguage;
        }

        if (currentLanguage == languageCode)
            return;

        currentLanguage = languageCode;
        PlayerPrefs.SetString(LanguagePrefsKey, currentLanguage);
        PlayerPrefs.Save();

        LanguageChanged?.Invoke();

        if (logLoading)
            Debug.Log($"[Localization] Language changed to: {currentLanguage}");
    }

    public void ToggleLanguage()
    {
        if (availableLanguages.Count == 0)
        {
            SetLanguage(currentLanguage == "ru" ? "en" : "ru");
            return;
        }

        int index = availableLanguages.IndexOf(currentLanguage);

        if (index < 0)
        {
            SetLanguage(availableLanguages[0]);
            return;
        }

        // Wraps to the first entry after the last: with [en, ru] and current ru, index 1 gives (1
        // + 1) % 2 = 0, so en.
        int next = (index + 1) % availableLanguages.Count;
        SetLanguage(availableLanguages[next]);
    }

    /// <summary>
    /// Computes the same target code that ToggleLanguage passes to SetLanguage, without changing
    /// anything, so a label can show what a click would select.
    /// </summary>
    public string GetNextLanguageCode()
    {
        if (availableLanguages.Count == 0)
            return currentLanguage == "ru" ? "en" : "ru";

        int index = availableLanguages.IndexOf(currentLanguage);
        if (index < 0)
            return availableLanguages[0];

        int next = (index + 1) % availableLanguages.Count;
        return availableLanguages[next];
    }

    public bool HasLanguage(string languageCode)
    {
        languageCode = NormalizeLanguage(languageCode);
        return table.ContainsKey(languageCode);
    }

    private string GetText(string key, string fallback)
    {
        if (string.IsNullOrEmpty(key))
            return fallback;

        // Lookup order is current language, then en, then the fallback, then the key; an empty
        // value in a table counts as missing and falls through.
        if (table.TryGetValue(currentLanguage, out Dictionary<string, string> current))
        {
            if (current.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                return value;
        }

        if (currentLanguage != "en" && table.TryGetValue("en", out Dictionary<string, string> en))
        {
            if (en.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                return value;
        }

        if (logMissingKeys)
            Debug.LogWarning($"[Localization] Missing key: {key}");

        return string.IsNullOrEmpty(fallback) ? key : fallback;
    }

    private IEnumerator LoadLocalizationRoutine()
    {
        loaded = false;
        table.Clear();
        availableLanguages.Clear();

        string path = Path.Combine(Application.streamingAssetsPath, fileName);

        string json = null;

        // Paths with a URL scheme, as StreamingAssets has on Android and WebGL, cannot be read
        // with File and must go through UnityWebRequest.
        if (path.Contains("://") || path.Contains(":///"))
        {
            using UnityWebRequest request = UnityWebRequest.Get(path);
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                json = request.downloadHandler.text;
            }
            else
            {
                Debug.LogError($"[Localization] Failed to load localization file: {path}\n{request.error}");
            }
        }
        else
        {
            if (File.Exists(path))
            {
                json = File.ReadAllText(path);
            }
            else
            {
                Debug.LogError($"[Localization] File not found: {path}");
            }
        }

        if (!string.IsNullOrEmpty(json))
        {
            ParseJson(json);
        }

        // The start language may be a saved or system code the file lacks; it is replaced by en,
        // otherwise by the first loaded language, and left as is when nothing loaded.
        if (!HasLanguage(currentLanguage))
        {
            if (HasLanguage("en"))
                currentLanguage = "en";
            else if (availableLanguages.Count > 0)
                currentLanguage = availableLanguages[0];
        }

        // Raised even when the file failed to load or parse, so listeners refresh once loading
        // ends.
        loaded = true;
        LanguageChanged?.Invoke();

        if (logLoading)
            Debug.Log($"[Localization] Loaded languages: {string.Join(", ", availableLanguages)}. Current: {currentLanguage}");
    }

    private void ParseJson(string json)
    {
        try
        {
            LocalizationFile file = JsonUtility.FromJson<LocalizationFile>(json);

            if (file == null || file.languages == null)
            {
                Debug.LogError("[Localization] JSON parsed, but languages are empty.");
                return;
            }

            for (int langIndex = 0; langIndex < file.languages.Length; langIndex++)
            {
                LanguageBlock block = file.languages[langIndex];

                if (block == null || string.IsNullOrEmpty(block.code))
                    continue;

                // Codes such as RU or ru-RU merge into one table because NormalizeLanguage maps
                // them all to ru.
                string code = NormalizeLanguage(block.code);

                if (!table.ContainsKey(code))
                {
                    table.Add(code, new Dictionary<string, string>());
                    availableLanguages.Add(code);
                }

                Dictionary<string, string> dict = table[code];

                if (block.items != null)
                {
                    for (int i = 0; i < block.items.Length; i++)
                    {
                        LocalizationItem item = block.items[i];

                        if (item == null || string.IsNullOrEmpty(item.key))
                            continue;

                        // The first value for a key wins; later duplicates in the same language
                        // are logged and skipped.
                        if (dict.ContainsKey(item.key))
                        {
                            Debug.LogWarning($"[Localization] Duplicate key '{item.key}' in language '{code}'");
                            continue;
                        }

                        dict.Add(item.key, item.value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Localization] JSON parse error:\n{ex}");
        }
    }

    private string ResolveStartLanguage()
    {
        // Priority is the saved choice, then an explicit Inspector default, then ru for a Russian
        // system language and en for any other.
        string savedLanguage = PlayerPrefs.GetString(LanguagePrefsKey, "");

        if (!string.IsNullOrEmpty(savedLanguage))
            return NormalizeLanguage(savedLanguage);

        if (defaultLanguage != "auto")
            return NormalizeLanguage(defaultLanguage);

        if (Application.systemLanguage != SystemLanguage.Russian)
            return "en";

        return "ru";
    }

    /// <summary>
    /// Null or empty becomes en; after lowercasing, any code starting with ru or en collapses to
    /// that two-letter code, and others pass through lowercased, e.g. EN-us becomes en and De
    /// becomes de.
    /// </summary>
    private string NormalizeLanguage(string languageCode)
    {
        if (string.IsNullOrEmpty(languageCode))
            return "en";

        languageCode = languageCode.ToLowerInvariant();

        if (languageCode.StartsWith("ru"))
            return "ru";

        if (languageCode.StartsWith("en"))
            return "en";

        return languageCode;
    }

    /// <summary>
    /// Shapes for JsonUtility: the file is an object with a languages array, and each language
    /// holds a code and an items array of key/value pairs.
    /// </summary>
    [Serializable]
    private class LocalizationFile
    {
        public LanguageBlock[] languages;
    }

    [Serializable]
    private class LanguageBlock
    {
        public string code;
        public LocalizationItem[] items;
    }

    [Serializable]
    private class LocalizationItem
    {
        public string key;
        public string value;
    }
}
