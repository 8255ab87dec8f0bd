/*
 * Parses one text line into words, dispatches on the first word case-insensitively and turns every
 * outcome, thrown exceptions included, into a reply string. Input commands hand off to EngineHost
 * (Advance, PressKey, SetAxis, Click and the pointer events), while the lookup commands walk
 * EngineHost.SceneObjects() in hierarchy order. The call command resolves a component, a loaded
 * Data asset or a public type by simple name. It runs the first overload whose parameters the text
 * arguments convert to, otherwise reads a property or field, and renders the result through
 * Format. Apart from the culture constant, no state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's typed commands (wait, key, axis, click, pointer, screen, call, quit): what a player's
/// hands and eyes, or the inspector's menus, would do. Each returns its answer as text.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Numbers are parsed and printed with the invariant culture, so "0.5" means one half whatever
    /// the machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Runs one command line and returns its answer (empty for blank lines and # comments).</summary>
    public static string Run(string line)
    {
        List<string> words = Split(line);
        // A first word starting with # makes the whole line a comment, so "#wait 1" does nothing.
        if (words.Count == 0 || words[0].StartsWith("#"))
        {
            return string.Empty;
        }

        string command = words[0].ToLowerInvariant();
        List<string> args = words.Skip(1).ToList();
        try
        {
            switch (command)
            {
                case "wait":
                    return Wait(args);
                case "key":
                    return Key(args);
                case "axis":
                    return Axis(args);
                case "click":
                    return Click(args);
                case "pointer":
                    return Pointer(args);
                case "screen":
                    return Screen();
                case "call":
                    return Call(args);
                case "quit":
                    Application.Quit();
                    return "quit";
                default:
                    return "unknown command: " + words[0] + " (wait, key, axis, click, pointer, screen, call, quit)";
            }
        }
        catch (Exception e)
        {
            // Reflection's Invoke wraps the called member's exception in
            // TargetInvocationException; unwrapping it reports the game's own exception type and
            // message instead of the wrapper.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return "error: " + inner.GetType().Name + ": " + inner.Message;
        }
    }

    private static string Wait(List<string> args)
    {
        // With no argument the engine advances zero seconds; a non-number throws FormatException,
        // which Run turns into an "error:" reply.
        float seconds = args.Count > 0 ? float.Parse(args[0], Invariant) : 0f;
        EngineHost.Advance(seconds);
        return string.Format(Invariant, "waited {0}s (frame {1})", seconds, EngineHost.FrameCount);
    }

    private static string Key(List<string> args)
    {
        // The key name is matched case-insensitively, so "escape" and "Escape" both give
        // KeyCode.Escape.
        if (args.Count == 0 || !Enum.TryParse(args[0], true, out KeyCode key))
        {
            return "usage: key <KeyCode> (Escape, Space, K, F6, Alpha7 ...)";
        }
        EngineHost.PressKey(key);
        return "key " + key + " down on the next frame";
    }

    private static string Axis(List<string> args)
    {
        float value = args.Count > 0 ? float.Parse(args[0], Invariant) : 0f;
        EngineHost.SetAxis(value);
        // The reply shows the value clamped to -1..1, so "axis 3" answers "axis 1", although
        // SetAxis is handed the unclamped 3.
        return string.Format(Invariant, "axis {0}", Mathf.Clamp(value, -1f, 1f));
    }

    private static string Click(List<string> args)
    {
        if (args.Count == 0)
        {
            return "usage: click <object name> [n]";
        }
        // The object name is args[0] and an optional 1-based index is args[1]; a name containing
        // spaces must be double-quoted.
        GameObject target = FindActive(args, out string problem);
        if (target == null)
        {
            return problem;
        }
        return EngineHost.Click(target) ? "clicked " + target.name : target.name + " is not interactable";
    }

    private static string Pointer(List<string> args)
    {
        if (args.Count < 2)
        {
            return "usage: pointer down|up|exit <object name> [n]";
        }
        // The verb is dropped so that FindActive sees the name and then the index, the same layout
        // click uses.
        GameObject target = FindActive(args.Skip(1).ToList(), out string problem);
        if (target == null)
        {
            return problem;
        }
        bool handled;
        // The verb is checked only after the target is found, so a bad verb with a missing object
        // reports the object problem.
        switch (args[0].ToLowerInvariant())
        {
            case "down":
                handled = EngineHost.PointerDown(target);
                break;
            case "up":
                handled = EngineHost.PointerUp(target);
                break;
            case "exit":
                handled = EngineHost.PointerExit(target);
                break;
            default:
                return "usage: pointer down|up|exit <object name> [n]";
        }
        return handled ? "pointer " + args[0].ToLowerInvariant() + " " + target.name : target.name + " takes no pointer " + args[0].ToLowerInvariant();
    }

    /// <summary>The n-th (from 1) active object of that name in hierarchy order.</summary>
    private static GameObject FindActive(List<string> args, out string problem)
    {
        string name = args[0];
        // The index is 1-based; 0, a negative or a too-large index falls through to the problem
        // text, and a non-number throws to Run.
        int n = args.Count > 1 ? int.Parse(args[1], Invariant) : 1;
        List<GameObject> all = EngineHost.SceneObjects().Where(g => g.name == name).ToList();
        List<GameObject> active = all.Where(g => g.activeInHierarchy).ToList();
        problem = null;
        if (n >= 1 && n <= active.Count)
        {
            return active[n - 1];
        }
        // For example, two inactive objects named "Button" give "Button is not active", and three
        // active ones asked for n = 5 give "Button has only 3 active".
        problem = all.Count == 0
            ? "no object named " + name
            : active.Count == 0 ? name + " is not active" : name + " has only " + active.Count + " active";
        return null;
    }

    /// <summary>Every active UI text and filled image, in hierarchy order.</summary>
    private static string Screen()
    {
        StringBuilder sb = new StringBuilder();
        // Inactive objects are skipped here, and disabled components are skipped below.
        foreach (GameObject go in EngineHost.SceneObjects().Where(g => g.activeInHierarchy))
        {
            foreach (TMP_Text text in go.transform.GetComponents<TMP_Text>().Where(c => c.enabled))
            {
                // Multi-line text is folded onto one line: "A\r\nB\n" becomes "A | B".
                string value = (text.text ?? string.Empty).Replace("\r", string.Empty).TrimEnd('\n').Replace("\n", " | ");
                sb.Append(go.name).Append(": ").Append(value).Append('\n');
            }
            // Only Filled images are listed, since they are the ones drawn by fillAmount; the
            // amount is printed with two decimals, such as "fill 0.75".
            foreach (Image image in go.transform.GetComponents<Image>().Where(c => c.enabled && c.type == Image.Type.Filled))
            {
                sb.Append(go.name).Append(": fill ").Append(image.fillAmount.ToString("0.00", Invariant)).Append('\n');
            }
        }
        return sb.Length == 0 ? "(no text on screen)" : sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// call Type.Member [args]: a public method or property (or field) on the first such component
    /// (active ones first, then inactive), on a loaded asset, or a static one.
    /// </summary>
    private static string Call(List<string> args)
    {
        // The split is at the last dot; dot <= 0 rejects both a missing dot and a leading one such
        // as ".Foo".
        int dot = args.Count > 0 ? args[0].LastIndexOf('.') : -1;
        if (dot <= 0)
        {
            return "usage: call <Component>.<member> [args]";
        }
        string typeName = args[0].Substring(0, dot);
        string memberName = args[0].Substring(dot + 1);
        List<string> values = args.Skip(1).ToList();

        // A scene or asset instance is looked for first; only when none exists is a public type
        // searched for, so that its static members can still be called.
        object instance = FindInstance(typeName);
        Type type = instance != null ? instance.GetType() : FindType(typeName);
        if (type == null)
        {
            return "no " + typeName + " in the scene";
        }

        // Without an instance the Instance flag is left out, so only static members can match.
        BindingFlags flags = BindingFlags.Public | BindingFlags.Static | (instance != null ? BindingFlags.Instance : 0);
        // Overloads are tried in GetMethods order and the first that accepts the arguments runs; a
        // string parameter accepts any text, so with Foo(string) and Foo(int) listed in that
        // order, "3" goes to the string overload.
        foreach (MethodInfo method in type.GetMethods(flags).Where(m => m.Name == memberName && !m.IsGenericMethod))
        {
            if (TryConvertArgs(method.GetParameters(), values, out object[] converted))
            {
                object result = method.Invoke(method.IsStatic ? null : instance, converted);
                return method.ReturnType == typeof(void) ? "ok" : Format(result);
            }
        }

        PropertyInfo property = type.GetProperty(memberName, flags);
        // Properties and fields are only read, and only when no arguments were given; indexers are
        // skipped.
        if (property != null && property.GetIndexParameters().Length == 0 && values.Count == 0)
        {
            return Format(property.GetValue(property.GetGetMethod().IsStatic ? null : instance));
        }
        FieldInfo field = type.GetField(memberName, flags);
        if (field != null && values.Count == 0)
        {
            return Format(field.GetValue(field.IsStatic ? null : instance));
        }
        return instance == null
            ? "no " + typeName + " in the scene with a static " + memberName
            : typeName + " has no public " + memberName + " taking " + values.Count + " argument(s)";
    }

    private static object FindInstance(string typeName)
    {
        List<Component> matches = EngineHost.SceneObjects()
            .SelectMany(g => g.transform.GetComponents<Component>())
            .Where(c => IsNamed(c.GetType(), typeName))
            .ToList();
        // Components on active objects win over those on inactive ones; otherwise the first in
        // hierarchy order is taken.
        Component found = matches.FirstOrDefault(c => c.gameObject.activeInHierarchy) ?? matches.FirstOrDefault();
        if (found != null)
        {
            return found;
        }
        // When no scene component matches, the loaded ScriptableObject assets are searched the
        // same way.
        return Data.All.FirstOrDefault(a => IsNamed(a.GetType(), typeName));
    }

    private static bool IsNamed(Type type, string name)
    {
        // Base types are checked too, so a base class name also matches any component derived from
        // it.
        for (Type t = type; t != null; t = t.BaseType)
        {
            if (t.Name == name)
            {
                return true;
            }
        }
        return false;
    }

    private static Type FindType(string typeName)
    {
        // Only the game's assembly (GameFlowManager's) and the engine's (GameObject's) are
        // searched, and the first public type with that simple name is taken.
        return new[] { typeof(GameFlowManager).Assembly, typeof(GameObject).Assembly }
            .SelectMany(a => a.GetTypes())
            .FirstOrDefault(t => t.Name == typeName && t.IsPublic);
    }

    private static bool TryConvertArgs(ParameterInfo[] parameters, List<string> values, out object[] converted)
    {
        converted = new object[parameters.Length];
        // Too many values, or fewer values than required parameters, rejects the overload; (int a,
        // int b = 2) accepts one or two values.
        if (values.Count > parameters.Length || parameters.Count(p => !p.IsOptional) > values.Count)
        {
            return false;
        }
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i >= values.Count)
            {
                // Trailing optional parameters that were not given take their declared defaults.
                converted[i] = parameters[i].DefaultValue;
                continue;
            }
            if (!TryConvert(values[i], parameters[i].ParameterType, out converted[i]))
            {
                return false;
            }
        }
        return true;
    }

    private static bool TryConvert(string text, Type type, out object value)
    {
        value = null;
        // A Nullable<T> parameter is converted as its underlying T.
        Type target = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (target == typeof(string))
            {
                value = text;
            }
            else if (target.IsEnum)
            {
                value = Enum.Parse(target, text, true);
            }
            else if (target == typeof(GameObject))
            {
                // A GameObject argument is the first object of that name in hierarchy order,
                // active or not.
                value = EngineHost.SceneObjects().FirstOrDefault(g => g.name == text);
            }
            else if (typeof(Component).IsAssignableFrom(target))
            {
                // A component argument comes from the first object of that name that carries a
                // component with the parameter type's simple name.
                value = EngineHost.SceneObjects().Where(g => g.name == text).Select(g => g.GetComponent(target.Name)).FirstOrDefault(c => c != null);
            }
            else if (target.IsPrimitive)
            {
                value = Convert.ChangeType(text, target, Invariant);
            }
            else
            {
                // Other types, such as Vector3, cannot be written as text, so the overload is
                // rejected.
                return false;
            }
            // A null result, such as no object of that name, counts as failure, so the next
            // overload is tried.
            return value != null;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static string Format(object value)
    {
        switch (value)
        {
            case null:
                return "null";
            case string s:
                return s;
            case float f:
                return f.ToString("0.####", Invariant);
            case double d:
                return d.ToString("0.####", Invariant);
            // The `when` test uses the engine's overloaded null check, so a destroyed Transform
            // falls through to the next case and prints "null".
            case Transform t when t != null:
                return t.name + " (" + t.GetType().Name + ") at " + t.position.ToString();
            case UnityEngine.Object o:
                return o == null ? "null" : o.name + " (" + o.GetType().Name + ")";
            // Strings are matched before this case because a string is also enumerable; elements
            // are formatted recursively.
            case IEnumerable list:
                return "[" + string.Join(", ", list.Cast<object>().Select(Format)) + "]";
        }
        Type type = value.GetType();
        if (type.IsPrimitive || type.IsEnum)
        {
            return Convert.ToString(value, Invariant);
        }
        // JsonUtility gives "{}" for values with no serializable fields; those fall back to
        // ToString.
        string json = JsonUtility.ToJson(value);
        return string.IsNullOrEmpty(json) || json == "{}" ? Convert.ToString(value, Invariant) : json;
    }

    /// <summary>Splits on spaces, keeping "double quoted" words together.</summary>
    private static List<string> Split(string line)
    {
        List<string> words = new List<string>();
        StringBuilder word = new StringBuilder();
        bool quoted = false;
        bool any = false;
        foreach (char c in (line ?? string.Empty).Trim())
        {
            if (c == '"')
            {
                // A quote toggles quoting and marks the word as started, so a bare "" still yields
                // an empty word; for example, click "Start Button" 2 splits into click, Start
                // Button and 2.
                quoted = !quoted;
                any = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                // Runs of whitespace close at most one word, so repeated spaces add no empty
                // words.
                if (any)
                {
                    words.Add(word.ToString());
                }
                word.Clear();
                any = false;
            }
            else
            {
                word.Append(c);
                any = true;
            }
        }
        if (any)
        {
            words.Add(word.ToString());
        }
        return words;
    }
}
