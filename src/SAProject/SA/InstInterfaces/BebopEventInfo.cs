using System;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Bebop event of the instrument.
    /// </summary>
    [Serializable]
    public class BebopEventInfo : XRayEventInfo
    {
    }
}
