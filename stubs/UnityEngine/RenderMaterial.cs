// Stand-in for UnityEngine's Shader and Material: named property and keyword stores, nothing is drawn (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_found = new();
    // the properties every shader here declares, with their defaults (color and mainTexture map to these)
    internal readonly Dictionary<string, object> m_defaults = new() { ["_Color"] = Color.white, ["_MainTex"] = null };

    // any named shader exists (the engine would carry the built-in and the game's shaders)
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A name that no real shader has still gets a new shader here, where Unity's Shader.Find
        // returns null.
        if (!s_found.TryGetValue(name, out var s) || s == null) s_found[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    private Dictionary<string, object> m_props = new();
    private HashSet<string> m_keywords = new();

    public Material(Shader shader)
    {
        if (shader == null) throw new ArgumentNullException(nameof(shader));
        this.shader = shader;
        name = "";
    }
    public Material(Material source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        shader = source.shader;
        name = source.name;
        renderQueue = source.renderQueue;
        doubleSidedGI = source.doubleSidedGI;
        CopyPropertiesFromMaterial(source);
    }

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    public bool doubleSidedGI { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    // stored as the engine does, in "_MainTex_ST" = (scale.x, scale.y, offset.x, offset.y)
    private Vector4 MainST => m_props.TryGetValue("_MainTex_ST", out var v) ? (Vector4)v : new Vector4(1f, 1f, 0f, 0f);
    public Vector2 mainTextureScale
    {
        get => new(MainST.x, MainST.y);
        set { var st = MainST; m_props["_MainTex_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
    }
    public Vector2 mainTextureOffset
    {
        get => new(MainST.z, MainST.w);
        set { var st = MainST; m_props["_MainTex_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
    }

    public bool HasProperty(string name) => m_props.ContainsKey(name) || (shader != null && shader.m_defaults.ContainsKey(name));
    private T Get<T>(string name, T fallback)
    {
        if (m_props.TryGetValue(name, out var v) && v is T t) return t;
        return shader != null && shader.m_defaults.TryGetValue(name, out var d) && d is T dt ? dt : fallback;
    }
    public void SetColor(string name, Color value) => m_props[name] = value;
    public Color GetColor(string name) => Get(name, new Color(0f, 0f, 0f, 0f));
    public void SetFloat(string name, float value) => m_props[name] = value;
    public void SetInt(string name, int value) => m_props[name] = (float)value;
    public void SetTexture(string name, Texture value) => m_props[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name, null);

    public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

    public void CopyPropertiesFromMaterial(Material other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        m_props = new Dictionary<string, object>(other.m_props);
        m_keywords = new HashSet<string>(other.m_keywords);
    }
}
