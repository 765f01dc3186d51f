// Plays the game's part for FleetTail: builds the active vessel from the part names given, creates
// the add-on when the flight begins, steps it, stages once and ends the flight.
// Usage: dotnet run --project example -- [--far] [--enabled=VALUE] ROOT PART...
using System;
using System.Collections.Generic;
using FerramAerospaceResearch.FARAeroComponents;
using JiuquanFleetHD;
using UnityEngine;

bool far = false;
Vessel v = new Vessel { loaded = true };
foreach (string a in args) {
    if (a == "--far") { far = true; continue; }
    if (a.StartsWith("--enabled=")) {
        ConfigNode n = new ConfigNode("JQHD_FLEET_TAIL");
        n.AddValue("enabled", a.Substring("--enabled=".Length));
        GameDatabase.Instance.nodes.Add(n);
        continue;
    }
    // Each part is stacked 2 units below the one before.
    Part p = new Part { partInfo = new AvailablePart { name = a }, vessel = v,
                        Rigidbody = new Rigidbody { mass = v.parts.Count + 1f } };
    p.transform.position = p.Rigidbody.worldCenterOfMass = new Vector3(0f, -2f * v.parts.Count, 0f);
    p.attachNodes.Add(new AttachNode { id = "bottom", position = new Vector3(0f, -1f, 0f) });
    v.parts.Add(p);
}
if (v.parts.Count == 0) {
    Console.WriteLine("Usage: dotnet run --project example -- [--far] [--enabled=VALUE] ROOT PART...");
    return 1;
}
v.rootPart = v.parts[0];

if (far) {
    AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly {
        name = "FerramAerospaceResearch", assembly = typeof(FARAeroPartModule).Assembly });
    foreach (Part p in v.parts) {
        Vector3 at = p.transform.position;
        p.Modules.Add(new FARAeroPartModule { worldSpaceAeroForce = new Vector3(1f, 0f, at.y),
                                              worldSpaceTorque = new Vector3(0f, 0f, -at.y) });
    }
    v.atmDensity = 1.2;
    v.dynamicPressurekPa = 10.0;
}

FlightGlobals.ready = true;
FlightGlobals.ActiveVessel = v;
List<Part> all = new List<Part>(v.parts);
FleetTail fleet = new FleetTail();
fleet.Start();
Steps("flight");

// Staging: the bottom part leaves the vessel.
Part spent = v.parts[v.parts.Count - 1];
v.parts.Remove(spent);
spent.vessel = null;
GameEvents.onVesselWasModified.Fire(v);
Steps("staged");

fleet.OnDestroy();
Print("ended");
return 0;

void Steps(string phase) {
    foreach (Part p in all) p.torque = Vector3.zero;
    for (int i = 0; i < 3; i++) fleet.FixedUpdate();
    Print(phase);
}

void Print(string phase) {
    Console.WriteLine(phase + ":");
    foreach (Part p in all)
        Console.WriteLine("  " + p.partInfo.name + " CoP " + p.CoPOffset + " CoL " + p.CoLOffset +
                          " at " + p.transform.TransformPoint(p.CoPOffset) +
                          (far ? " torque " + p.torque : ""));
}
