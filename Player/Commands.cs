/*
 * Parses one typed line into a verb and its argument text, then sends it either to the Engine
 * (keys, scroll) or to a UI component found by its object path. Every failure is caught and
 * printed, so a bad line never stops the run. Apply does not check Ready itself. Program's loop
 * calls Apply only while Ready is true, and wait holds Ready false until a later frame. FindActive
 * treats inactive objects as missing, the same rule Show uses when it prints the scene's state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Player's typed commands: wait S, key K, hold K, release K, scroll X, type OBJECT TEXT,
/// set OBJECT VALUE, click OBJECT, call COMPONENT.METHOD [ARG], show. OBJECT may be a path "parent/child".
/// </summary>
public class Commands
{
    /// <summary>
    /// An absolute time set by wait. It starts at 0, so Ready is true from the first frame.
    /// </summary>
    double waitUntil;

    /// <summary>Commands apply together at the next frame; after wait S, at the first frame S seconds later.</summary>
    public bool Ready => Time.time + Time.deltaTime >= waitUntil - 1e-6;

    /// <summary>
    /// Lines that are empty or start with # are skipped. The verb is everything before the first
    /// space, and rest is the trimmed remainder, which may still hold inner spaces.
    /// </summary>
    public void Apply(string line)
    {
        line = line.Trim();
        if (line == "" || line.StartsWith("#")) return;
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        // Any exception is caught here, including a parse error, a missing object or a missing
        // component, and is printed as "verb: message".
        try
        {
            switch (verb)
            {
                // Both this line and Ready add Time.deltaTime. With time 2.0 and delta 0.02, "wait
                // 1" stores 3.02, and Ready turns true once time plus delta reaches 3.02. The 1e-6
                // in Ready absorbs rounding.
                case "wait": waitUntil = Time.time + Time.deltaTime + double.Parse(rest, CultureInfo.InvariantCulture); break;
                case "key": Engine.PressKey(Input.KeyFromName(rest)); break;
                case "hold": Engine.HoldKey(Input.KeyFromName(rest)); break;
                case "release": Engine.ReleaseKey(Input.KeyFromName(rest)); break;
                case "scroll": Engine.Scroll(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "type": Type(rest); break;
                case "set": Set(rest); break;
                case "click": Click(rest); break;
                case "call": Call(rest); break;
                case "show": Show(); break;
                // An unknown verb is reported rather than thrown.
                default: Console.WriteLine("unknown command: " + verb); break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{verb}: {e.Message}");
        }
    }

    /// <summary>The active object at a path "parent/child", or null.</summary>
    public static GameObject FindActive(string path)
    {
        // The first name is looked up with GameObject.Find and each later name with transform.Find
        // under the previous one. For example, "settingPanel/ifSpeed" finds settingPanel, then its
        // child ifSpeed. A missing link ends with null.
        var names = path.Split('/');
        var obj = GameObject.Find(names[0]);
        for (int i = 1; obj != null && i < names.Length; i++) obj = obj.transform.Find(names[i])?.gameObject;
        return obj != null && obj.activeInHierarchy ? obj : null;
    }

    /// <summary>
    /// Throws ArgumentException, which Apply catches and prints.
    /// </summary>
    static GameObject Find(string path) => FindActive(path) ?? throw new ArgumentException("no active object " + path);

    static void Type(string rest)
    {
        // The first word is the object path, so a path cannot contain spaces. The rest, inner
        // spaces included, becomes the field's text. With no text, the field is emptied.
        int space = rest.IndexOf(' ');
        var field = Find(space < 0 ? rest : rest.Substring(0, space)).GetComponent<TMP_InputField>();
        field.text = space < 0 ? "" : rest.Substring(space + 1);
    }

    static void Set(string rest)
    {
        // Splits at the last space, so the value is the last word. A line with no space makes
        // Substring throw, and Apply reports it.
        int space = rest.LastIndexOf(' ');
        var obj = Find(rest.Substring(0, space));
        string value = rest.Substring(space + 1);
        // A Slider takes a float. Otherwise the object must carry a Toggle, which takes "true" or
        // "false".
        if (obj.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(value, CultureInfo.InvariantCulture);
        else obj.GetComponent<Toggle>().isOn = bool.Parse(value);
    }

    static void Click(string rest)
    {
        var button = Find(rest).GetComponent<Button>();
        // A button that is not interactable is reported instead of clicked.
        if (button.interactable) button.onClick.Invoke();
        else Console.WriteLine(rest + " is not interactable");
    }

    static void Call(string rest)
    {
        // The target is COMPONENT.METHOD, and everything after the first space is one optional
        // argument. A target with no dot throws when parts[1] is read.
        int space = rest.IndexOf(' ');
        string target = space < 0 ? rest : rest.Substring(0, space);
        string arg = space < 0 ? null : rest.Substring(space + 1);
        string[] parts = target.Split('.');
        // Takes the first MonoBehaviour, in Engine.Objects order on active objects, whose type
        // name (without namespace) equals parts[0].
        var component = Engine.Objects.Where(o => o.activeInHierarchy)
            .SelectMany(o => o.GetComponents<MonoBehaviour>())
            .FirstOrDefault(c => c.GetType().Name == parts[0]) ?? throw new ArgumentException("no active " + parts[0]);
        // Picks the first public instance method with that name and 0 or 1 parameters, depending
        // on whether an argument was given. First throws if there is none.
        var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .First(m => m.Name == parts[1] && m.GetParameters().Length == (arg == null ? 0 : 1));
        // The text is converted to the parameter's type with invariant culture, so "2.5" becomes a
        // float 2.5. For a method with no parameters, args stays null.
        object[] args = arg == null ? null : new[] { Convert.ChangeType(arg, method.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture) };
        method.Invoke(component, args);
    }

    /// <summary>The scene's name, then each active object: its text or value, or its name alone at the top level.</summary>
    public static void Show()
    {
        // For each active object, the first of these that is present gives its value: text, input
        // text, slider value, toggle state, then button state. Newlines are escaped so each object
        // prints on one line. An object with none of these prints its name only if it has no
        // parent, and is skipped otherwise.
        Console.WriteLine("scene: " + Engine.SceneName);
        foreach (var o in Engine.Objects.Where(o => o.activeInHierarchy))
        {
            string value = o.GetComponent<TMP_Text>()?.text ?? o.GetComponent<TMP_InputField>()?.text
                ?? o.GetComponent<Slider>()?.value.ToString(CultureInfo.InvariantCulture) ?? o.GetComponent<Toggle>()?.isOn.ToString()
                ?? (o.GetComponent<Button>() is Button b ? (b.interactable ? "[button]" : "[button, not interactable]") : null);
            if (value != null) Console.WriteLine($"  {o.name}: {value.Replace("\n", "\\n")}");
            else if (o.transform.parent == null) Console.WriteLine("  " + o.name);
        }
    }
}
