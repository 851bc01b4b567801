using System;

namespace Agilent.SA.XRay
{
    /// <summary>
    /// Setup of the signal generator, saved with a recording.
    /// </summary>
    [Serializable]
    public struct SgSetup
    {
    }
}
