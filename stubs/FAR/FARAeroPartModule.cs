// Stand-in for the FAR aerodynamics add-on: it computes no aerodynamics, whoever plays the game's
// part sets the fields that FleetTail reads by reflection.
using UnityEngine;

namespace FerramAerospaceResearch.FARAeroComponents {
    public class FARAeroPartModule : PartModule {
        public Vector3 worldSpaceAeroForce;
        public Vector3 worldSpaceTorque;
    }
}
