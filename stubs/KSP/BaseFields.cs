// Stand-in for KSP's BaseField/BaseEvent lists: a module's [KSPField]s and [KSPEvent]s found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

/// <summary>One [KSPField] of a module: its settings and its live value.</summary>
public partial class BaseField
{
    public readonly string name;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public readonly FieldInfo FieldInfo;
    public readonly object host;

    public BaseField(KSPField attr, FieldInfo field, object host)
    {
        // From the attribute, only the two gui flags and persistence are copied. KSP's BaseField
        // also carries the attribute's guiName, guiUnits and guiFormat, which this stub drops.
        name = field.Name;
        guiActive = attr.guiActive;
        guiActiveEditor = attr.guiActiveEditor;
        isPersistant = attr.isPersistant;
        FieldInfo = field;
        this.host = host;
    }

    public object GetValue() => FieldInfo.GetValue(host);

    /// <summary>Sets the field from config text; false when the text doesn't read as the field's type.</summary>
    public bool Read(string text)
    {
        if (!ConfigNode.TryParseValue(text, FieldInfo.FieldType, out object value)) return false;
        FieldInfo.SetValue(host, value);
        return true;
    }
}

/// <summary>A module's fields by name; a missing name gives null.</summary>
public partial class BaseFieldList : IEnumerable<BaseField>
{
    private readonly List<BaseField> fields = new List<BaseField>();

    public BaseFieldList(object host)
    {
        for (Type t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
                if (attr != null && this[f.Name] == null) fields.Add(new BaseField(attr, f, host));
            }
    }

    public BaseField this[string name] => fields.Find(f => f.name == name);

    public IEnumerator<BaseField> GetEnumerator() => fields.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => fields.GetEnumerator();
}

/// <summary>One [KSPEvent]: a button calling a method without parameters.</summary>
public partial class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool guiActive;
    public bool active;

    /// <summary>
    /// Only the method's name is kept, not the method itself, so nothing can invoke this event in
    /// this stub, unlike KSP's BaseEvent, which has Invoke.
    /// </summary>
    public BaseEvent(KSPEvent attr, MethodInfo method)
    {
        name = method.Name;
        guiName = string.IsNullOrEmpty(attr.guiName) ? method.Name : attr.guiName;
        guiActive = attr.guiActive;
        active = attr.active;
    }
}

public partial class BaseEventList : IEnumerable<BaseEvent>
{
    private readonly List<BaseEvent> events = new List<BaseEvent>();

    public BaseEventList(object host)
    {
        for (Type t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = (KSPEvent)Attribute.GetCustomAttribute(m, typeof(KSPEvent));
                if (attr != null && m.GetParameters().Length == 0 && this[m.Name] == null) events.Add(new BaseEvent(attr, m));
            }
    }

    public BaseEvent this[string name] => events.Find(e => e.name == name);

    public IEnumerator<BaseEvent> GetEnumerator() => events.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => events.GetEnumerator();
}
