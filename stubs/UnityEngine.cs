// Stand-in for the Unity engine: only the members that src/ and the example host call, plus the
// engine's own frame loop (Engine.Step) and a reset (Engine.Clear). Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsInactive
{
    Exclude,
    Include,
}

public enum FindObjectsSortMode
{
    None,
}

public class Object
{
    internal static readonly List<Object> s_Live = new();

    private string _name = "";

    internal bool _destroyed;

    public Object()
    {
        s_Live.Add(this);
    }

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    // As in the engine, a destroyed object compares equal to null, while Equals and GetHashCode
    // keep reference identity, so it still works as a dictionary key.
    public static bool operator ==(Object? a, Object? b)
    {
        var aNull = a is null || a._destroyed;
        var bNull = b is null || b._destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();

    public static T[] FindObjectsByType<T>(FindObjectsInactive findInactive, FindObjectsSortMode sortMode)
        where T : Object
    {
        return s_Live.OfType<T>()
            .Where(o => findInactive == FindObjectsInactive.Include || o is not Component c ||
                        c.gameObject.activeInHierarchy)
            .ToArray();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        // The stand-in never loads scenes, so every object already survives.
    }

    /// <summary>
    /// Destroys at once and drops the object from the live list straight away, whereas Unity's
    /// Destroy waits until the end of the current frame.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is null || target._destroyed)
        {
            return;
        }
        target._destroyed = true;
        s_Live.Remove(target);
        if (target is GameObject gameObject)
        {
            foreach (var component in gameObject._components.ToArray())
            {
                Destroy(component);
            }
            foreach (var child in gameObject.transform._children.ToArray())
            {
                Destroy(child.gameObject);
            }
        }
        else if (target is Component component)
        {
            component.gameObject._components.Remove(component);
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = Attach<Transform>();
    }

    public Transform transform { get; }

    private bool _activeSelf = true;

    public bool activeInHierarchy =>
        _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        _activeSelf = value;
    }

    public T AddComponent<T>() where T : Component
    {
        var component = Attach<T>();
        // The engine calls Awake by name, whatever its access.
        Engine.Call(component, "Awake");
        return component;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
        {
            return;
        }
        found.AddRange(_components.OfType<T>());
        foreach (var child in transform._children)
        {
            child.gameObject.Collect(found, includeInactive);
        }
    }

    private T Attach<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component._gameObject = this;
        _components.Add(component);
        return component;
    }
}

public class Component : Object
{
    internal GameObject? _gameObject;

    public GameObject gameObject => _gameObject!;

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = gameObject._components.OfType<T>().FirstOrDefault()!;
        return component != null;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class MonoBehaviour : Component
{
}

public sealed class Transform : Component
{
    internal readonly List<Transform> _children = new();

    private Transform? _parent;

    /// <summary>
    /// A plain stored position, so moving a parent leaves its children where they are, unlike
    /// Unity, where children follow.
    /// </summary>
    public Vector3 position { get; set; }

    public Transform? parent
    {
        get => _parent;
        set
        {
            _parent?._children.Remove(this);
            _parent = value;
            _parent?._children.Add(this);
        }
    }
}

public struct Vector3
{
    public float x;

    public float y;

    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static float Distance(Vector3 a, Vector3 b)
    {
        var dx = a.x - b.x;
        var dy = a.y - b.y;
        var dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);

    public static int RoundToInt(float f) => (int)Math.Round(f);

    public static float Abs(float f) => Math.Abs(f);

    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
}

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }
}

public static class Application
{
    /// <summary>
    /// A fixed text, where Unity returns the application's version from its player settings.
    /// </summary>
    public static string version => "stand-in";
}

/// <summary>
/// The engine's own part that a host needs: playing a frame and starting clean.
/// </summary>
public static class Engine
{
    /// <summary>
    /// Moves time on by one frame and calls Update on every live behaviour whose object is active.
    /// </summary>
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        // Only Update is called; Start, which Unity calls once before a behaviour's first Update,
        // never runs in this stub.
        foreach (var behaviour in Object.s_Live.OfType<MonoBehaviour>().ToArray())
        {
            if (!behaviour._destroyed && behaviour.gameObject.activeInHierarchy)
            {
                Call(behaviour, "Update");
            }
        }
    }

    /// <summary>
    /// Destroys every object and sets the clock back to zero.
    /// </summary>
    public static void Clear()
    {
        foreach (var live in Object.s_Live.ToArray())
        {
            Object.Destroy(live);
        }
        Time.time = 0f;
        Time.deltaTime = 0f;
    }

    internal static void Call(object target, string method, params object[] arguments)
    {
        var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        info?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }
}
