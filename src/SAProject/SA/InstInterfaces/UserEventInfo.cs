using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Event of a user's action.
    /// </summary>
    [Serializable]
    public class UserEventInfo : XRayEventInfo
    {
    }
}
