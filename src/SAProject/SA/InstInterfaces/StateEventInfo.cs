using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Event of a change of the instrument's state.
    /// </summary>
    [Serializable]
    public class StateEventInfo : XRayEventInfo
    {
    }
}
