/*
 * Records instrument event objects into an in-memory list and reads and writes that list with a
 * BinaryFormatter. Callers register StateInformationCallback as the event sink; while IsRecording
 * is set, each event is filtered, added to EventList (trimmed as a ring buffer if enabled), and
 * announced through the event for its type. SaveAs and SaveOnlyStateAndPhysicsEvents write a
 * dictionary holding the events, a RecordingProperty and an optional SgSetup. OpenFile reads
 * either that dictionary or an older bare event list. The constructor also registers a
 * process-wide assembly-resolve hook used while loading these files.
 */
using System;
using System.Collections.Generic;
using Agilent.SA.InstInterfaces;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters;

namespace Agilent.SA.XRay
{
    /// <summary>
    /// Core class to record and store XRay events.
    /// </summary>
    public class XRayCore
    {
        /// <summary>
        /// Dictionary keys shared by Save and OpenFile; renaming any of them makes previously
        /// written files unreadable by OpenFile.
        /// </summary>
        private const string EVENT_LIST = "EventList";
        private const string RECORDING_PROPERTY = "RecordingProperty";
        private const string SG_SETUP = "SgSetup";

        public System.Collections.Generic.List<XRayEventInfo> EventList { get; set; }
        public bool IsRecording { get; set; }
        public RecordingProperty RecordingProperty { get; private set; }
        public SgSetup? SgSetup { get; set; }
        public bool RecordMinimumEvents { get; set; }
        public bool UseRingBuffer { get; set; }
        public int RingBufferSize { get; set; }
        /// <summary>
        /// True only when events exist, a property exists, and that property is flagged Dirty; an
        /// empty recording never counts as unsaved.
        /// </summary>
        public bool IsDirty { get { return EventList.Count != 0 && RecordingProperty != null && RecordingProperty.Dirty; } }

        // Event handlers
        public event EventHandler StateEventInfoReceived;
        public event EventHandler PhysicsEventInfoReceived;
        public event EventHandler BebopEventInfoReceived;
        public event EventHandler UserEventInfoReceived;

        /// <summary>
        /// Static, so only the first XRayCore constructed registers the resolve hook, bound to that
        /// instance; later instances reuse it.
        /// </summary>
        private static ResolveEventHandler _handler;

        /// <summary>
        /// Constructor.
        /// </summary>
        public XRayCore()
        {
            // Set values
            EventList = new System.Collections.Generic.List<XRayEventInfo>();
            // Used only when UseRingBuffer is set.
            RingBufferSize = 100;

            // Register an event handler.
            if (_handler == null)
            {
                _handler = new System.ResolveEventHandler(this.OnAssemblyResolve);
                System.AppDomain.CurrentDomain.AssemblyResolve += _handler;
            }
        }

        private System.Reflection.Assembly OnAssemblyResolve(System.Object sender, System.ResolveEventArgs args)
        {
            // Assembly names arrive as "Name, Version=..., Culture=..., PublicKeyToken=..."; the
            // part before the first comma is the simple name compared below.
            string asmName = args.Name.Split(',')[0];
            if (asmName == "Agilent.SA.InstInterfaces")
            {
                // Redirects requests for the interfaces assembly to XRayInterface.dll in the entry
                // executable's folder.
                Assembly exe = Assembly.GetEntryAssembly();
                string location = System.IO.Path.GetDirectoryName(exe.Location);
                string path = location + @"\XRayInterface.dll";
                if (System.IO.File.Exists(path))
                {
                    return System.Reflection.Assembly.LoadFrom(path);
                }
            }

            // Returning null leaves resolution to the runtime, which then reports the load failure
            // as usual.
            return null;
        }

        /// <summary>
        /// Callback function to record state information.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="info"></param>
        public void StateInformationCallback(Object sender, XRayEventInfo info)
        {
            // Events arriving while not recording are dropped.
            if (IsRecording)
            {
                // check recording mode.
                if (RecordMinimumEvents && !(info is StateEventInfo) && !(info is PhysicsEventInfo))
                {
                    // Do not record event
                    return;
                }

                // Removing the oldest entry before adding keeps the list at the limit: with size
                // 100 and 100 stored, entry 0 is dropped and the new one becomes entry 99.
                if (UseRingBuffer && EventList.Count >= RingBufferSize)
                {
                    // Remove 1st information
                    EventList.RemoveAt(0);
                }

                // The event is stored before the notification below, so handlers find it as the
                // last item of EventList.
                EventList.Add(info);

                // invoke event handler.
                if (info is StateEventInfo)
                {
                    if (StateEventInfoReceived != null)
                    {
                        // Subscribers receive no event data; they read the new item from
                        // EventList.
                        StateEventInfoReceived(this, EventArgs.Empty);
                    }
                }
                else if (info is PhysicsEventInfo)
                {
                    if (PhysicsEventInfoReceived != null)
                    {
                        PhysicsEventInfoReceived(this, EventArgs.Empty);
                    }
                }
                else if (info is BebopEventInfo)
                {
                    if (BebopEventInfoReceived != null)
                    {
                        BebopEventInfoReceived(this, EventArgs.Empty);
                    }
                }
                else if (info is UserEventInfo)
                {
                    if (UserEventInfoReceived != null)
                    {
                        UserEventInfoReceived(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Clear events.
        /// </summary>
        /// <param name="clearProperties"></param>
        public void ClearEvents(bool clearProperties)
        {
            // Clear events
            EventList.Clear();

            // When false, the recording metadata and SgSetup survive, so a new recording keeps the
            // current host and setup.
            if (clearProperties)
            {
                // Clear properties
                RecordingProperty = null;
                SgSetup = null;
            }
        }

        /// <summary>
        /// Create recording properties.
        /// </summary>
        /// <param name="hostName"></param>
        public void CreateRecordingProperty(string hostName, bool serverSideBuffering)
        {
            // The timestamp is taken from the local clock when this is called.
            RecordingProperty = new RecordingProperty(hostName, DateTime.Now, serverSideBuffering);
        }

        /// <summary>
        /// Open the input stream.
        /// </summary>
        /// <param name="stream"></param>
        public void OpenFile(Stream stream)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new RecordingBinder();
            // Deserialization goes through RecordingBinder; the result is either a bare event list
            // or the dictionary written by Save.
            object obj = bf.Deserialize(stream);

            if (obj is List<XRayEventInfo>)
            {
                // Old format of file.
                EventList = (List<XRayEventInfo>)obj;

                // Create Recorind Property.
                RecordingProperty = new RecordingProperty("---", DateTime.MinValue, false);
                // The file was just loaded, so it is not reported as unsaved.
                RecordingProperty.Dirty = false;
                SgSetup = null;
            }
            else
            {
                Dictionary<string, Object> dic = (Dictionary<string, Object>)obj;

                // If the stored value is neither list type, EventList keeps its previous contents.
                if (dic[EVENT_LIST] is List<XRayEventInfo>)
                {
                    EventList = (List<XRayEventInfo>)dic[EVENT_LIST];
                }
                else if(dic[EVENT_LIST] is List<byte[]>)
                {
                    // Each byte array holds one separately serialized event.
                    List<XRayEventInfo> tmp = new System.Collections.Generic.List<XRayEventInfo>();
                    using (MemoryStream memStream = new System.IO.MemoryStream())
                    {
                        foreach (byte[] b in (List<byte[]>)dic[EVENT_LIST])
                        {
                            // Each chunk is appended after the previous one, then the position is
                            // moved back to its start for reading. Example: a 50-byte chunk is
                            // written at 0..50, position goes back to 0, and Deserialize reads up
                            // to 50; a following 30-byte chunk is written at 50..80 and read from
                            // 50.
                            memStream.Write(b, 0, b.Length);
                            memStream.Position -= b.Length;

                            tmp.Add((XRayEventInfo)bf.Deserialize(memStream));
                        }
                    }

                    EventList = tmp;
                }

                // This key is required; the Dictionary indexer throws KeyNotFoundException if it
                // is absent.
                RecordingProperty = (RecordingProperty)dic[RECORDING_PROPERTY];
                // SgSetup is optional because Save writes it only when one is set.
                if (dic.ContainsKey(SG_SETUP))
                {
                    SgSetup = (SgSetup)dic[SG_SETUP];
                }
                else
                {
                    SgSetup = null;
                }
            }
        }

        /// <summary>
        /// Save event to the input stream.
        /// </summary>
        /// <param name="stream"></param>
        public void SaveAs(Stream stream)
        {
            if (RecordingProperty == null)
            {
                // A property with an empty host is created so that a file can always be written.
                CreateRecordingProperty("", false);
            }
            // Saved is stamped only when there are unsaved changes, so re-saving a clean, loaded
            // recording keeps its earlier save time.
            if (RecordingProperty.Dirty)
            {
                RecordingProperty.Saved = DateTime.Now;
                RecordingProperty.Dirty = false;
            }

            // Save file.
            Save(stream, EventList, RecordingProperty);
        }

        /// <summary>
        /// Save StateEvent and PhysicsEvent.
        /// </summary>
        /// <param name="stream"></param>
        public void SaveOnlyStateAndPhysicsEvents(Stream stream)
        {
            // Make a temp list.
            List<XRayEventInfo> tmpEventList = new List<XRayEventInfo>();
            // Only state and physics events are kept, matching what RecordMinimumEvents records.
            foreach (XRayEventInfo info in EventList)
            {
                if (info is StateEventInfo || info is PhysicsEventInfo)
                {
                    tmpEventList.Add(info);
                }
            }

            // Add the recording property.
            if (RecordingProperty == null)
            {
                CreateRecordingProperty("", false);
            }
            // The clone is stamped and cleared instead of the live property, so the live recording
            // keeps its Dirty flag and Saved time.
            RecordingProperty tmpProperty = (RecordingProperty)RecordingProperty.Clone();
            tmpProperty.Saved= DateTime.Now;
            tmpProperty.Dirty = false;

            // Save file.
            Save(stream, tmpEventList, tmpProperty);
        }

        /// <summary>
        /// Writes the layout OpenFile expects: a dictionary keyed by the constants above, with
        /// SgSetup taken from the current instance.
        /// </summary>
        private void Save(Stream stream, System.Collections.Generic.List<XRayEventInfo> eventList, RecordingProperty property)
        {
            Dictionary<string, Object> dic = new Dictionary<string, object>();
            dic.Add(EVENT_LIST, eventList);
            dic.Add(RECORDING_PROPERTY, property);
            if (SgSetup != null)
            {
                dic.Add(SG_SETUP, SgSetup);
            }
            BinaryFormatter bf = new BinaryFormatter();
            // Simple style records assemblies by name without version, so files can be read by
            // other builds of the same assemblies.
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            bf.Serialize(stream, dic);
        }
    }
}
