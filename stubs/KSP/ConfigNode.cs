// Stand-in for KSP's ConfigNode: a named node of `key = value` lines and nested nodes, read from and written as KSP's config text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class ConfigNode
{
    /// <summary>One `name = value` line.</summary>
    public partial class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    // ---- values ----

    public bool HasValue(string name) => values.Exists(v => v.name == name);

    /// <summary>The first value of that name, or null.</summary>
    public string GetValue(string name) => values.Find(v => v.name == name)?.value;

    public string[] GetValues(string name) => values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();

    public void AddValue(string name, object value)
    {
        values.Add(new Value(name, WriteObject(value)));
    }

    public bool TryGetValue(string name, ref float value) => TryRead(name, ref value);
    public bool TryGetValue(string name, ref double value) => TryRead(name, ref value);
    public bool TryGetValue(string name, ref int value) => TryRead(name, ref value);
    public bool TryGetValue(string name, ref bool value) => TryRead(name, ref value);
    public bool TryGetValue(string name, ref Vector3 value) => TryRead(name, ref value);

    private bool TryRead<T>(string name, ref T value)
    {
        string s = GetValue(name);
        if (s == null || !TryParseValue(s, typeof(T), out object o)) return false;
        value = (T)o;
        return true;
    }

    // ---- nodes ----

    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();

    public ConfigNode AddNode(string name)
    {
        var n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    /// <summary>A deep copy.</summary>
    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name);
        foreach (Value v in values) c.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) c.nodes.Add(n.CreateCopy());
        return c;
    }

    // ---- text ----

    /// <summary>Reads a file of config text into a nameless root node holding its top-level values and nodes; null if there is no file.</summary>
    public static ConfigNode Load(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Reads config text into a nameless root node. Lines are `key = value` or a node name followed by
    /// `{ ... }`; `//` starts a comment. Several values may share a line when two or more spaces (or a tab)
    /// separate them, as in `PART { name = a  parent = 0 }`.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        var pending = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '{')
            {
                string segment = pending.ToString().TrimEnd();
                pending.Clear();
                int cut = segment.LastIndexOfAny(new[] { ' ', '\t', '\n', '\r' });
                string nodeName = segment.Substring(cut + 1);
                ReadValues(stack.Peek(), cut < 0 ? "" : segment.Substring(0, cut));
                var child = new ConfigNode(nodeName);
                stack.Peek().nodes.Add(child);
                stack.Push(child);
            }
            else if (c == '}')
            {
                ReadValues(stack.Peek(), pending.ToString());
                pending.Clear();
                if (stack.Count > 1) stack.Pop();
            }
            else
            {
                pending.Append(c);
            }
            i++;
        }
        ReadValues(stack.Peek(), pending.ToString());
        return root;
    }

    // a new value on the same line starts after two spaces or a tab, with a key and an '='
    private static readonly Regex Separator = new Regex(@"(?:\t|  )\s*(?=[^\s=]+\s*=)");

    private static void ReadValues(ConfigNode node, string text)
    {
        foreach (string line in text.Split('\n'))
        {
            foreach (string part in Separator.Split(line))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                node.values.Add(new Value(key, part.Substring(eq + 1).Trim()));
            }
        }
    }

    /// <summary>The node as config text: its name, then its body in braces.</summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        sb.Append(pad).Append(name).Append('\n');
        sb.Append(pad).Append("{\n");
        foreach (Value v in values) sb.Append(pad).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth + 1);
        sb.Append(pad).Append("}\n");
    }

    // ---- value text ----

    private static float F(string s) => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string[] Parts(string s) => s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    public static Vector2 ParseVector2(string s)
    {
        string[] p = Parts(s);
        return new Vector2(F(p[0]), F(p[1]));
    }

    public static Vector3 ParseVector3(string s)
    {
        string[] p = Parts(s);
        return new Vector3(F(p[0]), F(p[1]), F(p[2]));
    }

    /// <summary>"r,g,b" or "r,g,b,a" in 0..1.</summary>
    public static Color ParseColor(string s)
    {
        string[] p = Parts(s);
        return new Color(F(p[0]), F(p[1]), F(p[2]), p.Length > 3 ? F(p[3]) : 1f);
    }

    public static string WriteVector(Vector2 v) => Join(v.x, v.y);
    public static string WriteVector(Vector3 v) => Join(v.x, v.y, v.z);
    public static string WriteVector(Vector3d v) => string.Join(",", v.x.ToString("R", CultureInfo.InvariantCulture),
        v.y.ToString("R", CultureInfo.InvariantCulture), v.z.ToString("R", CultureInfo.InvariantCulture));
    public static string WriteColor(Color c) => Join(c.r, c.g, c.b, c.a);

    private static string Join(params float[] f) => string.Join(",", Array.ConvertAll(f, x => x.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Reads value text as the given type: string, the number types, bool, enums, Vector2/3, Color. False when the text doesn't read as that type. Loading [KSPField]s uses it.
    /// </summary>
    public static bool TryParseValue(string s, Type type, out object value)
    {
        value = null;
        if (s == null) return false;
        try
        {
            if (type == typeof(string)) value = s;
            else if (type == typeof(bool))
            {
                if (!bool.TryParse(s.Trim(), out bool b)) return false;
                value = b;
            }
            else if (type.IsEnum) value = Enum.Parse(type, s.Trim(), true);
            else if (type == typeof(Vector2)) value = ParseVector2(s);
            else if (type == typeof(Vector3)) value = ParseVector3(s);
            else if (type == typeof(Color)) value = ParseColor(s);
            else if (type == typeof(float)) value = F(s);
            else if (type == typeof(double)) value = double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            else if (type.IsPrimitive) value = Convert.ChangeType(s.Trim(), type, CultureInfo.InvariantCulture);
            else return false;
            return true;
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException || e is ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A value as config text: vectors and colours comma-separated, numbers invariant and exact.</summary>
    public static string WriteObject(object o)
    {
        switch (o)
        {
            case null: return "";
            case string s: return s;
            case bool b: return b ? "True" : "False";
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case Vector2 v2: return WriteVector(v2);
            case Vector3 v3: return WriteVector(v3);
            case Vector3d v3d: return WriteVector(v3d);
            case Color c: return WriteColor(c);
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            default: return o.ToString();
        }
    }
}
