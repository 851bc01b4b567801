using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.XRay
{
    /// <summary>
    /// Binder that lets a recording file hold only the types that XRay saves.
    /// </summary>
    internal class RecordingBinder : SerializationBinder
    {
        /// <summary>
        /// Types from outside the events' assembly that a recording may name. Each entry matches
        /// one exact type, so a generic with other type arguments is rejected.
        /// </summary>
        private static readonly Type[] AllowedTypes =
        {
            typeof(Dictionary<string, Object>),
            typeof(KeyValuePair<string, Object>),
            // The comparer that a Dictionary with string keys is saved with.
            Type.GetType("System.Collections.Generic.GenericEqualityComparer`1[System.String]"),
            typeof(List<XRayEventInfo>),
            typeof(List<byte[]>),
            typeof(RecordingProperty),
            typeof(SgSetup)
        };

        /// <summary>
        /// Returns the type of a name in the file, or throws if a recording may not hold it.
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="typeName"></param>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and that is refused like any
            // other type not allowed.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            // Every type in the events' assembly passes, so a new event kind there needs no entry
            // in AllowedTypes.
            if (type == null || (Array.IndexOf(AllowedTypes, type) < 0 && type.Assembly != typeof(XRayEventInfo).Assembly))
            {
                throw new SerializationException("A recording may not hold the type " + typeName + ".");
            }
            return type;
        }
    }
}
