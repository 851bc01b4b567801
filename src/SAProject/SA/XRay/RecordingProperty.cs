using System;

namespace Agilent.SA.XRay
{
    /// <summary>
    /// Properties of a recording.
    /// </summary>
    [Serializable]
    public class RecordingProperty : ICloneable
    {
        /// <summary>
        /// HostName, Created and ServerSideBuffering are set only here. Saved and Dirty change
        /// after a save.
        /// </summary>
        public string HostName { get; }
        public DateTime Created { get; }
        public bool ServerSideBuffering { get; }
        public DateTime Saved { get; set; }
        public bool Dirty { get; set; }

        /// <summary>
        /// Constructor. A new recording is not saved yet.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="created"></param>
        /// <param name="serverSideBuffering"></param>
        public RecordingProperty(string hostName, DateTime created, bool serverSideBuffering)
        {
            HostName = hostName;
            Created = created;
            ServerSideBuffering = serverSideBuffering;
            Dirty = true;
        }

        /// <summary>
        /// Returns a copy of this property.
        /// </summary>
        public object Clone()
        {
            // A shallow copy. The members are a string, DateTimes and bools, so setting Saved or
            // Dirty on the copy leaves this one unchanged.
            return MemberwiseClone();
        }
    }
}
