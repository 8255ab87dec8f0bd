using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Small makers for UI objects (what the canvas hierarchy in the scene file would hold). Each object
/// is parented before it gets components, so nothing wakes before its root is activated.
/// </summary>
internal static class Ui
{
    internal static GameObject Obj(string name, Transform parent)
    {
        GameObject go = EngineHost.CreateUIObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static TMP_Text Text(string name, Transform parent, string text = "")
    {
        TMP_Text label = Obj(name, parent).AddComponent<TMP_Text>();
        label.text = text;
        return label;
    }

    internal static Image Image(string name, Transform parent)
    {
        return Obj(name, parent).AddComponent<Image>();
    }

    /// <summary>A horizontal filled image, as bars use.</summary>
    internal static Image Fill(string name, Transform parent)
    {
        Image image = Image(name, parent);
        image.type = UnityEngine.UI.Image.Type.Filled;
        image.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
        image.fillAmount = 0f;
        return image;
    }

    /// <summary>A button with a background image and, when a label is given, a label child named name + "Text".</summary>
    internal static Button Button(string name, Transform parent, string label = null)
    {
        GameObject go = Obj(name, parent);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        if (label != null)
        {
            Text(name + "Text", go.transform, label);
        }
        return button;
    }

    internal static TMP_Text Label(Button button)
    {
        return button.GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>
    /// A StarbornUIPanel on the given object: prefix + Screen (the screen root) holding Dimmer and Window, as the
    /// component's hierarchy tooltip describes. Returns the window to put the content in.
    /// </summary>
    internal static Transform Panel(GameObject host, string prefix, bool dimmerButton, bool closeOnDimmerClick)
    {
        GameObject screen = Obj(prefix + "Screen", host.transform);
        GameObject dimmer = Obj(prefix + "Dimmer", screen.transform);
        dimmer.AddComponent<Image>();
        CanvasGroup dimmerGroup = dimmer.AddComponent<CanvasGroup>();
        GameObject window = Obj(prefix + "Window", screen.transform);
        CanvasGroup windowGroup = window.AddComponent<CanvasGroup>();

        StarbornUIPanel panel = host.AddComponent<StarbornUIPanel>();
        Wire.Set(panel, "screenRoot", screen);
        Wire.Set(panel, "dimmerCanvasGroup", dimmerGroup);
        Wire.Set(panel, "window", (RectTransform)window.transform);
        Wire.Set(panel, "windowCanvasGroup", windowGroup);
        Wire.Set(panel, "closeOnDimmerClick", closeOnDimmerClick);
        if (dimmerButton)
        {
            Wire.Set(panel, "dimmerButton", dimmer.AddComponent<Button>());
        }
        return window.transform;
    }

    /// <summary>A TMP_Text that follows a localization key (LocalizedText).</summary>
    internal static TMP_Text Localized(string name, Transform parent, string key, string fallback)
    {
        TMP_Text text = Text(name, parent, fallback);
        LocalizedText localized = text.gameObject.AddComponent<LocalizedText>();
        Wire.Set(localized, "key", key);
        Wire.Set(localized, "fallback", fallback);
        return text;
    }
}
