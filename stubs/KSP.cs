// Stand-in for the game's add-on API: only the members that FleetTail calls, plus the little that
// the game's side needs to drive them (adding config nodes, firing the event). It is not the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute {
    public enum Startup { Flight }

    /// <summary>
    /// The constructor drops both arguments in this stub. In KSP the attribute keeps them as its
    /// startup and once fields, which the game reads to decide when to create the add-on.
    /// </summary>
    public KSPAddon(Startup startup, bool once) { }
}

public class GameDatabase {
    public static GameDatabase Instance { get; } = new GameDatabase();

    /// <summary>
    /// The loaded config nodes, in load order.
    /// </summary>
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode[] GetConfigNodes(string name) {
        return nodes.FindAll(n => n.name == name).ToArray();
    }
}

public class ConfigNode {
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, string value) {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    public string GetValue(string name) {
        foreach (KeyValuePair<string, string> v in values)
            if (v.Key == name) return v.Value;
        return null;
    }
}

public static class AssemblyLoader {
    public class LoadedAssembly {
        public string name;
        public Assembly assembly;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class EventData<T> {
    readonly List<Action<T>> handlers = new List<Action<T>>();

    public void Add(Action<T> handler) { handlers.Add(handler); }
    public void Remove(Action<T> handler) { handlers.Remove(handler); }

    public void Fire(T data) {
        foreach (Action<T> h in handlers.ToArray()) h(data);
    }
}

public static class GameEvents {
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

public static class FlightGlobals {
    public static bool ready;
    public static Vessel ActiveVessel;
}

public class Vessel : MonoBehaviour {
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool packed;
    public bool loaded;
    public bool LandedOrSplashed;
    public double atmDensity;
    public double dynamicPressurekPa;
}

public class AvailablePart {
    public string name;
}

public class AttachNode {
    public string id;
    public Vector3 position;
}

public class PartModule : MonoBehaviour { }

public class Part : MonoBehaviour {
    public AvailablePart partInfo;
    public Vector3 CoPOffset;
    public Vector3 CoLOffset;
    public List<PartModule> Modules = new List<PartModule>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public Vessel vessel;
    public Rigidbody Rigidbody;
    public bool ShieldedFromAirstream;
    /// <summary>
    /// The torque that the next physics step would apply; AddTorque adds to it.
    /// </summary>
    public Vector3 torque;

    public AttachNode FindAttachNode(string id) {
        return attachNodes.Find(n => n.id == id);
    }

    /// <summary>
    /// This stub only sums into the torque field. KSP's Part.AddTorque applies the torque to the
    /// part's rigid body instead.
    /// </summary>
    public void AddTorque(Vector3 t) { torque += t; }
}
