/*
 * Makes a linked group of stages behave aerodynamically as one body centred near the base of its
 * lowest motor. Start decides once whether the add-on runs and whether FAR's per-part force fields
 * are read. Each FixedUpdate then binds to the active vessel, and rebinds when the vessel changes,
 * its part count changes or a vessel-modified event unbinds it. Without FAR, every member's
 * pressure and lift offsets point at one shared world point and are restored on Clear. With FAR, a
 * torque built from the members' forces is spread over them by mass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JiuquanFleetHD {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(10000)]
    public sealed class FleetTail : MonoBehaviour {
        /// <summary>
        /// bound and count record the vessel and its part count at the last Bind, so FixedUpdate
        /// can tell when to rebind.
        /// </summary>
        Vessel bound;
        int count;
        Part tail;
        /// <summary>
        /// A point in the tail part's local space, set by Bind.
        /// </summary>
        Vector3 anchor;
        bool useFar;
        bool active;
        /// <summary>
        /// Limits the FAR activation message to one per binding; Clear resets it.
        /// </summary>
        bool reported;
        FieldInfo force;
        FieldInfo torque;
        Type aero;

        sealed class Entry {
            internal Part part;
            internal PartModule far;
            /// <summary>
            /// Saved at Bind so that Clear can put the part's stock offsets back.
            /// </summary>
            internal Vector3 stockP;
            internal Vector3 stockL;
        }

        readonly List<Entry> members = new List<Entry>();

        public void Start() {
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes(
                "JQHD_FLEET_TAIL");

            // Only the last config node counts, and only an explicit false stops the add-on; a
            // missing or unparsable value leaves it on.
            bool cfg;
            if (nodes.Length > 0 && bool.TryParse(
                    nodes[nodes.Length - 1].GetValue("enabled"), out cfg) && !cfg)
                return;

            foreach (AssemblyLoader.LoadedAssembly l in
                     AssemblyLoader.loadedAssemblies) {
                if (l.name != "FerramAerospaceResearch") continue;
                useFar = true;
                aero = l.assembly.GetType(
                    "FerramAerospaceResearch.FARAeroComponents.FARAeroPartModule");

                if (aero != null) {
                    force = aero.GetField("worldSpaceAeroForce");
                    torque = aero.GetField("worldSpaceTorque");
                }

                // If FAR is loaded but its fields are absent or not Vector3, Start returns before
                // subscribing, so active stays false and FixedUpdate does nothing.
                if (force == null || torque == null ||
                    force.FieldType != typeof(Vector3) ||
                    torque.FieldType != typeof(Vector3)) {
                    Debug.LogWarning(
                        "[JQHD Fleet] Unsupported FAR interface. " +
                        "Leaving flight unchanged.");
                    return;
                }

                break;
            }

            GameEvents.onVesselWasModified.Add(Changed);
            active = true;
        }

        /// <summary>
        /// Unbinding here makes the next FixedUpdate rebind with the changed part list.
        /// </summary>
        void Changed(Vessel v) {
            if (v == bound) Clear();
        }

        public void OnDestroy() {
            if (active) GameEvents.onVesselWasModified.Remove(Changed);
            Clear();
        }

        /// <summary>
        /// Offsets are restored only in stock mode, the only mode that writes them. count is left
        /// as is, since a null bound already forces a rebind.
        /// </summary>
        void Clear() {
            if (!useFar) foreach (Entry e in members)
                if (e.part != null) {
                    e.part.CoPOffset = e.stockP;
                    e.part.CoLOffset = e.stockL;
                }

            members.Clear();
            bound = null; tail = null; reported = false;
        }

        void Bind(Vessel v) {
            Clear();
            bound = v; count = v.parts.Count;

            string prefix;
            switch (v.rootPart.partInfo.name) {
                case "JQHDLJ1V2Bus": prefix = "JQHDLJ1V2"; break;
                case "JQHDTL2V2Bus": prefix = "JQHDTL2V2"; break;
                case "JQHDFB1Bus": prefix = "JQHDFB1"; break;
                default: return;
            }

            // Rank 5 is both the starting bar and the rank of every unlisted suffix, so only
            // listed suffixes can become tail. The strict comparison keeps the first part found at
            // a tied rank. For example, Motor3 then Upper picks Upper.
            int best = 5;
            foreach (Part p in v.parts) {
                // Parts without the prefix never enter members, so they are neither moved nor
                // given torque.
                if (!p || p.partInfo == null ||
                    !p.partInfo.name.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                string suffix = p.partInfo.name.Substring(prefix.Length);
                int rank = suffix == "Motor" ? 1 :
                           suffix == "Motor2" || suffix == "Upper" ? 2 :
                           suffix == "Motor3" ? 3 :
                           suffix == "Motor4" ? 4 : 5;

                if (rank < best) { best = rank; tail = p; }
                Entry e = new Entry { part = p, stockP = p.CoPOffset,
                                      stockL = p.CoLOffset };

                if (useFar)
                    foreach (PartModule m in p.Modules)
                        if (aero.IsInstanceOfType(m)) { e.far = m; break; }

                members.Add(e);
            }

            if (!tail) return;
            AttachNode node = tail.FindAttachNode("bottom");
            if (node == null) { tail = null; return; }
            // Scaling by 0.9 pulls the point toward the part's origin: a bottom node at (0, -2, 0)
            // gives an anchor of (0, -1.8, 0).
            anchor = node.position * 0.9f;
            Debug.Log("[JQHD Fleet] " + (useFar ? "FAR" : "Stock") +
                      " tail = " + tail.partInfo.name +
                      " members = " + members.Count);
        }

        public void FixedUpdate() {
            if (!active || !FlightGlobals.ready) return;
            Vessel v = FlightGlobals.ActiveVessel;

            if (v == null || v.packed || !v.loaded || !v.rootPart ||
                v.rootPart.partInfo == null) {
                if (bound != null) Clear();
                return;
            }

            // A changed part count, for instance after staging, triggers a rebind.
            if (bound != v || count != v.parts.Count) Bind(v);
            if (!tail || tail.vessel != v) return;
            // Recomputed every step so the target follows the tail as it moves.
            Vector3 target = tail.transform.TransformPoint(anchor);

            if (!useFar) {
                // Each member's offsets are set to the same world point expressed in its own
                // frame, so all of their aerodynamic centres coincide at target.
                foreach (Entry e in members)
                    if (e.part && e.part.vessel == v)
                        e.part.CoPOffset = e.part.CoLOffset =
                            e.part.transform.InverseTransformPoint(target);
                return;
            }

            // No torque is applied on the ground, outside the atmosphere or at negligible dynamic
            // pressure.
            if (v.LandedOrSplashed || v.atmDensity <= 0.0 ||
                v.dynamicPressurekPa <= 0.00001) return;
            Vector3 torqueSum = Vector3.zero;
            float mass = 0f;

            foreach (Entry e in members) {
                Part p = e.part;
                if (!p || p.vessel != v || !p.Rigidbody || p.Rigidbody.isKinematic)
                    continue;

                // The mass counts every live member, including those without a FAR module or
                // shielded from the airstream. This matches the set that later receives torque, so
                // the shares add up to one.
                mass += p.Rigidbody.mass;
                if (!e.far || p.ShieldedFromAirstream) continue;

                Vector3 farForce =
                    (Vector3)force.GetValue(e.far);
                Vector3 farTorque =
                    (Vector3)torque.GetValue(e.far);

                // The moment about the part's centre of mass of its FAR force placed at target,
                // less FAR's own torque, is summed over members.
                torqueSum +=
                    Vector3.Cross(target -
                        p.Rigidbody.worldCenterOfMass,
                        farForce) - farTorque;
            }

            // Removing the component along the tail's up axis leaves no roll torque about that
            // axis.
            torqueSum = Vector3.ProjectOnPlane(
                torqueSum, tail.transform.up);

            // A zero total mass would divide by zero below; a NaN, infinite or zero torque skips
            // the step.
            if (mass <= 0f || float.IsNaN(torqueSum.sqrMagnitude) ||
                float.IsInfinity(torqueSum.sqrMagnitude) ||
                torqueSum.sqrMagnitude == 0f) return;

            foreach (Entry e in members) {
                Part p = e.part;
                if (!p || p.vessel != v || !p.Rigidbody ||
                    p.Rigidbody.isKinematic) continue;
                // Each part gets its mass share: with 10 units in total, a 2-unit part receives a
                // fifth of torqueSum.
                p.AddTorque(torqueSum * (p.Rigidbody.mass / mass));
            }

            if (!reported) {
                reported = true;
                Debug.Log(
                    "[JQHD Fleet] FAR tail active on " +
                    tail.partInfo.name);
            }
        }
    }
}
