// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour),
// Time and Input, plus StandInEngine: the frame step a host calls in place of the engine's player
// loop. Not an engine: it keeps what it is given so a host can read it back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public enum KeyCode { None = 0, RightShift = 303, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }

public class Object : Il2CppObjectBase
{
    private string _name = "";
    internal bool Destroyed;

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    /// <summary>
    /// Destruction happens at once here, with the children and components marked destroyed
    /// immediately; Unity only marks the object and destroys it after the current Update loop.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is not null && !obj.Destroyed) obj.OnDestroy();
    }

    internal virtual void OnDestroy() => Destroyed = true;

    /// <summary>The first component of the type on an active object, in creation order.</summary>
    public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object =>
        StandInEngine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? o) => o is not null && !o.Destroyed;
    public override bool Equals(object? other) => other is Object o ? this == o : other is null && Destroyed;
    public override int GetHashCode() => Pointer.GetHashCode();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        StandInEngine.Objects.Add(this);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes: no OnEnable or OnDisable is called, as it would be in Unity.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// No Awake, OnEnable or Start runs on the new component here, unlike Unity; the host's Step
    /// later calls only its Update.
    /// </summary>
    public Component AddComponent(Type componentType)
    {
        // The runtime knows an injected class only once ClassInjector has registered it.
        if (!ClassInjector.IsKnown(componentType))
            throw new InvalidOperationException($"{componentType.FullName} is not registered in IL2CPP; call ClassInjector.RegisterTypeInIl2Cpp first.");
        var component = (Component)Activator.CreateInstance(componentType, nonPublic: true)!;
        Attach(component);
        return component;
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
    }

    public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        SelfAndDescendants(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

    public T? GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            var found = t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
            if (found is not null) return found;
        }
        return default;
    }

    private IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.Children.ToArray())
            foreach (var g in child.gameObject.SelfAndDescendants(includeInactive))
                yield return g;
    }

    internal override void OnDestroy()
    {
        base.OnDestroy();
        foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroy();
        foreach (var component in Components) component.Destroyed = true;
        transform.SetParent(null);
        StandInEngine.Objects.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal override void OnDestroy()
    {
        base.OnDestroy();
        gameObject.Components.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public Transform? parent { get; private set; }
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parent is null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;

    public void SetParent(Transform? newParent, bool worldPositionStays = true)
    {
        var (worldPosition, worldRotation) = (position, rotation);
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
    }

    /// <summary>Local to world through the whole parent chain: scale, then rotation, then position.</summary>
    public Vector3 TransformPoint(Vector3 local)
    {
        var inParent = localPosition + localRotation * Vector3.Scale(localScale, local);
        return parent is null ? inParent : parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 world)
    {
        var inParent = parent is null ? world : parent.InverseTransformPoint(world);
        var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
}

public static class Time
{
    /// <summary>
    /// This clock moves only when the host calls StandInEngine.Step, by the deltaTime it passes; in
    /// Unity it follows real time.
    /// </summary>
    public static float unscaledTime { get; internal set; }
}

public static class Input
{
    /// <summary>
    /// A key counts as held only while the host has put it in StandInEngine.HeldKeys; no input
    /// device is read.
    /// </summary>
    public static bool GetKey(KeyCode key) => StandInEngine.HeldKeys.Contains(key);
}

/// <summary>
/// What a host does in place of the engine: holds keys, and steps frames. A step advances the clock
/// and calls Update once on every enabled MonoBehaviour of an active object.
/// </summary>
public static class StandInEngine
{
    internal static readonly List<GameObject> Objects = new();
    private static readonly Dictionary<Type, MethodInfo?> UpdateMethods = new();

    public static HashSet<KeyCode> HeldKeys { get; } = new();

    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.unscaledTime += deltaTime;
        foreach (var behaviour in Objects.ToArray().Where(g => g.activeInHierarchy)
                     .SelectMany(g => g.Components.OfType<MonoBehaviour>().ToArray()))
        {
            // Only Update is called, in object and then component creation order; unlike the
            // engine's player loop, no Start, FixedUpdate or LateUpdate runs.
            if (behaviour.enabled && !behaviour.Destroyed) UpdateOf(behaviour.GetType())?.Invoke(behaviour, null);
        }
    }

    private static MethodInfo? UpdateOf(Type type)
    {
        if (UpdateMethods.TryGetValue(type, out var method)) return method;
        for (var t = type; method is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
            method = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return UpdateMethods[type] = method;
    }
}
