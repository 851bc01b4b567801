using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Base of the events the instrument reports to XRay.
    /// </summary>
    [Serializable]
    public class XRayEventInfo
    {
    }
}
