using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Event of the instrument's physics.
    /// </summary>
    [Serializable]
    public class PhysicsEventInfo : XRayEventInfo
    {
    }
}
