// Plain stand-in for the Unity engine, which is not rebuilt: the UI object model the plug-in reads and
// clones, one process-wide scene, a frame clock the host sets, and Il2CppInterop's TryCast.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    public T TryCast<T>() where T : Object => this as T;

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object =>
        [.. GameObject.All.Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.Components).OfType<T>()];

    public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
    {
        var copy = new GameObject(original.name + "(Clone)");
        copy.SetActive(original.activeSelf);
        copy.transform = Copy(original.transform, copy);
        copy.transform.parent = parent;
        foreach (var component in original.Components) copy.Components.Add(Copy(component, copy));
        return copy;
    }

    static T Copy<T>(T component, GameObject owner) where T : Component
    {
        var copy = (T)component.MemberwiseClone();
        copy.gameObject = owner;
        return copy;
    }
}

/// <summary>Every object is a UI object here, so its transform is a RectTransform.</summary>
public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = [];
    internal readonly List<Component> Components = [];

    public GameObject(string name)
    {
        this.name = name;
        transform = new RectTransform { gameObject = this };
        All.Add(this);
    }

    public string name { get; set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public Transform transform { get; internal set; }
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        Components.Add(component);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class Transform : Component
{
    public Transform parent { get; set; }
    public Transform Find(string name) => GameObject.All.FirstOrDefault(child => child.transform.parent == this && child.name == name)?.transform;
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchoredPosition { get; set; }
    // With the anchors together, as here, the rectangle is as large as sizeDelta.
    public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
}

public readonly struct Rect(float x, float y, float width, float height)
{
    public float x { get; } = x;
    public float y { get; } = y;
    public float width { get; } = width;
    public float height { get; } = height;
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;
}

public static class Time
{
    /// <summary>Set by the host at the start of each frame.</summary>
    public static float unscaledTime { get; set; }
}

public static class Mathf
{
    // Math.Round rounds halves to even, as Unity's RoundToInt does.
    public static int RoundToInt(float f) => (int)Math.Round(f);
}
