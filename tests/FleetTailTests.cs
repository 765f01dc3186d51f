/*
 * Drives FleetTail through the stubs the way the game would. Each test clears the static game
 * state, captures console output so log lines can be checked, builds a stacked active vessel, and
 * calls Start and then FixedUpdate. The tests fix the expected behaviour for several cases: the
 * config switch, a FAR assembly without the expected module, which tail part is bound, the shared
 * pressure point in stock mode, restoring offsets on unbind, and the torque share and gates in FAR
 * mode.
 */
using System;
using System.IO;
using FerramAerospaceResearch.FARAeroComponents;
using JiuquanFleetHD;
using UnityEngine;
using Xunit;

public class FleetTailTests {
    /// <summary>
    /// Debug.Log in the stub writes to Console, so every add-on message ends up here for the
    /// assertions on log text.
    /// </summary>
    readonly StringWriter log = new StringWriter();

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every test.
    /// GameDatabase.Instance and AssemblyLoader.loadedAssemblies are static and would otherwise
    /// carry nodes and assemblies over from earlier tests.
    /// </summary>
    public FleetTailTests() {
        GameDatabase.Instance.nodes.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
        FlightGlobals.ready = true;
        Console.SetOut(log);
    }

    // The active vessel, root first, part i at (0, -2i, 0) with a bottom node at (0, -1, 0).
    static Vessel Stack(params string[] names) {
        Vessel v = new Vessel { loaded = true };
        for (int i = 0; i < names.Length; i++) {
            Part p = new Part { partInfo = new AvailablePart { name = names[i] }, vessel = v,
                                Rigidbody = new Rigidbody() };
            // Every rigidbody here has mass 0, and its centre of mass sits on the part origin.
            // FarTorqueIsSharedByMass sets the masses itself.
            p.transform.position = p.Rigidbody.worldCenterOfMass = new Vector3(0f, -2f * i, 0f);
            p.attachNodes.Add(new AttachNode { id = "bottom", position = new Vector3(0f, -1f, 0f) });
            v.parts.Add(p);
        }
        v.rootPart = v.parts[0];
        FlightGlobals.ActiveVessel = v;
        return v;
    }

    static FleetTail Run() {
        FleetTail f = new FleetTail();
        f.Start();
        f.FixedUpdate();
        return f;
    }

    /// <summary>
    /// A squared distance below 1e-8 allows a difference of about 1e-4. On failure the actual
    /// vector is shown.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) {
        Assert.True((expected - actual).sqrMagnitude < 1e-8f, actual.ToString());
    }

    /// <summary>
    /// Only the plain "false" case turns the add-on off. A node with no enabled value (GetValue
    /// gives null) and "off" both leave it on. With two nodes, the later "true" wins. A non-zero
    /// root CoP y is the sign that the add-on ran.
    /// </summary>
    [Theory]
    [InlineData(false, "false")]
    [InlineData(true, new string[] { null })]
    [InlineData(true, "off")]
    [InlineData(true, "false", "true")]
    public void LastConfigNodeSwitchesTheAddOn(bool on, params string[] values) {
        foreach (string s in values) {
            ConfigNode n = new ConfigNode("JQHD_FLEET_TAIL");
            if (s != null) n.AddValue("enabled", s);
            GameDatabase.Instance.nodes.Add(n);
        }
        Vessel v = Stack("JQHDLJ1V2Bus", "JQHDLJ1V2Motor");
        Run();
        Assert.Equal(on, v.rootPart.CoPOffset.y != 0f);
    }

    [Fact]
    public void UnsupportedFarLeavesFlightUnchanged() {
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly {
            name = "FerramAerospaceResearch", assembly = typeof(FleetTailTests).Assembly });
        Vessel v = Stack("JQHDLJ1V2Bus", "JQHDLJ1V2Motor");
        Run();
        Assert.Contains("[JQHD Fleet] Unsupported FAR interface.", log.ToString());
        Assert.Equal(0f, v.rootPart.CoPOffset.y);
    }

    /// <summary>
    /// Each case lists the stack root first. In the second case the non-JQHD Strut is not counted,
    /// so 4 of the 5 parts are members. Case four has a non-JQHD root and case five has no bottom
    /// nodes, and neither binds a tail.
    /// </summary>
    [Theory]
    [InlineData("JQHDLJ1V2Bus JQHDLJ1V2Upper JQHDLJ1V2Motor JQHDLJ1V2Motor2", true,
                "JQHDLJ1V2Motor members = 4")]
    [InlineData("JQHDTL2V2Bus JQHDTL2V2Motor3 Strut JQHDTL2V2Upper JQHDTL2V2Motor2", true,
                "JQHDTL2V2Upper members = 4")]
    [InlineData("JQHDFB1Bus JQHDFB1Motor4 JQHDFB1Motor3", true, "JQHDFB1Motor3 members = 3")]
    [InlineData("OtherBus JQHDFB1Motor", true, null)]
    [InlineData("JQHDFB1Bus JQHDFB1Motor", false, null)]
    public void BindsTheBestRankedTail(string names, bool bottom, string bound) {
        Vessel v = Stack(names.Split(' '));
        if (!bottom) foreach (Part p in v.parts) p.attachNodes.Clear();
        Run();
        if (bound == null) Assert.DoesNotContain("tail =", log.ToString());
        else Assert.Contains("[JQHD Fleet] Stock tail = " + bound, log.ToString());
        // Only JQHD parts get an offset, and no part gets one when nothing is bound.
        foreach (Part p in v.parts)
            Assert.Equal(bound != null && p.partInfo.name.StartsWith("JQHD"), p.CoPOffset.y != 0f);
    }

    [Fact]
    public void StockModeSharesOneWorldPoint() {
        Vessel v = Stack("JQHDLJ1V2Bus", "JQHDLJ1V2Upper", "JQHDLJ1V2Motor");
        Transform upper = v.parts[1].transform, tail = v.parts[2].transform;
        upper.right = new Vector3(-1f, 0f, 0f);
        upper.forward = new Vector3(0f, 0f, -1f);
        tail.position = new Vector3(1f, -4f, 0f);
        tail.right = new Vector3(0f, 1f, 0f);
        tail.up = new Vector3(-1f, 0f, 0f);
        // The tail's up axis is (-1, 0, 0), so this node sits at (1,-4,0) + 2·(1,0,0) = (3,-4,0)
        // in world space.
        v.parts[2].attachNodes[0].position = new Vector3(0f, -2f, 0f);
        Run();
        // All three local offsets map to world (2.8,-4,0). For example, the tail gives (1,-4,0) +
        // (-1.8)·(-1,0,0). That point lies 0.9 of the way from the tail origin to its bottom node.
        Near(new Vector3(2.8f, -4f, 0f), v.parts[0].CoPOffset);
        Near(new Vector3(-2.8f, -2f, 0f), v.parts[1].CoPOffset);
        Near(new Vector3(0f, -1.8f, 0f), v.parts[2].CoPOffset);
        foreach (Part p in v.parts) Assert.Equal(p.CoPOffset, p.CoLOffset);
    }

    [Fact]
    public void RebindsAndRestoresOffsets() {
        Vessel v = Stack("JQHDLJ1V2Bus", "JQHDLJ1V2Motor2", "JQHDLJ1V2Motor");
        // These non-zero offsets are the originals that every unbind has to put back.
        foreach (Part p in v.parts) { p.CoPOffset = new Vector3(0f, 0f, 1f); p.CoLOffset = new Vector3(0f, 0f, 2f); }
        FleetTail f = Run();

        // Staging: the motor leaves the vessel.
        Part motor = v.parts[2];
        v.parts.Remove(motor);
        motor.vessel = null;
        // No event is fired here, so FixedUpdate alone has to pick up that the motor left. The new
        // tail Motor2 is at y -2 with its node at y -3, which gives -2 + 0.9·(-1) = -2.9. The
        // departed motor gets (0,0,1) back.
        f.FixedUpdate();
        Assert.Contains("tail = JQHDLJ1V2Motor2 members = 2", log.ToString());
        Near(new Vector3(0f, -2.9f, 0f), v.rootPart.CoPOffset);
        Near(new Vector3(0f, 0f, 1f), motor.CoPOffset);

        Action[] unbinds = {
            () => GameEvents.onVesselWasModified.Fire(v),
            () => { Stack("OtherBus"); f.FixedUpdate(); },
            () => f.OnDestroy()
        };
        foreach (Action unbind in unbinds) {
            // The second unbind makes another vessel active, so each round restores v and rebinds
            // it before unbinding again.
            FlightGlobals.ActiveVessel = v;
            f.FixedUpdate();
            Assert.Equal(-2.9f, v.rootPart.CoPOffset.y, 4);
            unbind();
            foreach (Part p in v.parts) {
                Near(new Vector3(0f, 0f, 1f), p.CoPOffset);
                Near(new Vector3(0f, 0f, 2f), p.CoLOffset);
            }
        }

        // After OnDestroy the event no longer reaches the add-on.
        f.FixedUpdate();
        // FixedUpdate was still called directly and set the offsets again. If the handler were
        // still registered, firing the event would have reset them.
        GameEvents.onVesselWasModified.Fire(v);
        Assert.Equal(-2.9f, v.rootPart.CoPOffset.y, 4);
    }

    [Fact]
    public void FarTorqueIsSharedByMass() {
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly {
            name = "FerramAerospaceResearch", assembly = typeof(FARAeroPartModule).Assembly });
        Vessel v = Stack("JQHDFB1Bus", "JQHDFB1Upper", "JQHDFB1Motor");
        v.atmDensity = 1.2;
        v.dynamicPressurekPa = 10.0;
        // The masses sum to 10, so the parts take 0.2, 0.3 and 0.5 of one total torque (-3.6, 0,
        // 8.8). The shielded middle part still gets its 0.3 share.
        float[] mass = { 2f, 3f, 5f };
        Vector3[] force = { new Vector3(1f, 0f, 0f), new Vector3(100f, 0f, 0f), new Vector3(0f, 0f, 2f) };
        Vector3[] torque = { new Vector3(0f, 0f, 0.5f), Vector3.zero, new Vector3(0f, 1f, 0f) };
        for (int i = 0; i < 3; i++) {
            v.parts[i].Rigidbody.mass = mass[i];
            v.parts[i].Modules.Add(new FARAeroPartModule {
                worldSpaceAeroForce = force[i], worldSpaceTorque = torque[i] });
        }
        v.parts[1].ShieldedFromAirstream = true;

        FleetTail f = Run();
        f.FixedUpdate();
        Near(new Vector3(-0.72f, 0f, 1.76f), v.parts[0].torque);
        Near(new Vector3(-1.08f, 0f, 2.64f), v.parts[1].torque);
        Near(new Vector3(-1.8f, 0f, 4.4f), v.parts[2].torque);
        // In FAR mode the pressure offsets stay at zero.
        foreach (Part p in v.parts) Assert.Equal(Vector3.zero, p.CoPOffset);

        Action[] gates = {
            () => v.LandedOrSplashed = true,
            () => v.atmDensity = 0.0,
            () => v.dynamicPressurekPa = 0.00001
        };
        foreach (Action gate in gates) {
            // Every round restores flying conditions, so exactly one gate fails. Zeroing part 0's
            // torque makes any torque added during the step show up.
            v.LandedOrSplashed = false; v.atmDensity = 1.2; v.dynamicPressurekPa = 10.0;
            gate();
            v.parts[0].torque = Vector3.zero;
            f.FixedUpdate();
            Assert.Equal(Vector3.zero, v.parts[0].torque);
        }

        // A rebind reports once more.
        v.dynamicPressurekPa = 10.0;
        GameEvents.onVesselWasModified.Fire(v);
        f.FixedUpdate();
        f.FixedUpdate();
        // Three pieces means the message was logged exactly twice: once at the first bind and once
        // after the rebind, and not on every step.
        Assert.Equal(3, log.ToString().Split("FAR tail active on JQHDFB1Motor").Length);
    }
}
