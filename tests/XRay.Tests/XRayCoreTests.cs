/*
 * Tests XRayCore through its public members only. Record turns recording on and feeds events
 * through StateInformationCallback. Kinds reduces event lists to their runtime types, so events
 * that were deserialized into new objects can be compared. Reopen saves to a memory stream,
 * rewinds it and opens it into a new core or a given one. The cases cover recording filters, the
 * ring buffer, raised events, the dirty flag, clearing, save and open round trips, and reading the
 * older file formats, including rejecting a type that recordings may not hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Agilent.SA.InstInterfaces;
using Xunit;

namespace Agilent.SA.XRay.Tests
{
    public class XRayCoreTests
    {
        /// <summary>
        /// Returns the same core it was given, so a test can build and fill a core in one
        /// expression.
        /// </summary>
        private static XRayCore Record(XRayCore core, params XRayEventInfo[] events)
        {
            core.IsRecording = true;
            foreach (XRayEventInfo info in events)
            {
                core.StateInformationCallback(null, info);
            }
            return core;
        }

        private static XRayEventInfo[] AllKinds()
        {
            return new XRayEventInfo[] { new StateEventInfo(), new PhysicsEventInfo(), new BebopEventInfo(), new UserEventInfo() };
        }

        /// <summary>
        /// XRayEventInfo and its subclasses keep the default reference equality, so copies read
        /// from a stream can only be matched by type.
        /// </summary>
        private static Type[] Kinds(IEnumerable<XRayEventInfo> events)
        {
            return events.Select(info => info.GetType()).ToArray();
        }

        /// <summary>
        /// Passing an existing core lets a test check which of its values opening a file replaces.
        /// </summary>
        private static XRayCore Reopen(Action<Stream> save, XRayCore core = null)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                save(stream);
                // Without rewinding, OpenFile would start reading at the end of what was just
                // written.
                stream.Position = 0;
                core = core ?? new XRayCore();
                core.OpenFile(stream);
                return core;
            }
        }

        [Fact]
        public void RecordsEventsInOrderOnlyWhileRecording()
        {
            XRayEventInfo[] events = AllKinds();
            XRayCore core = Record(new XRayCore(), events);
            // The same instances are compared, so this checks both that every event was kept and
            // that their order was kept.
            Assert.Equal(events, core.EventList);

            core.IsRecording = false;
            core.StateInformationCallback(null, new StateEventInfo());
            // The count stays at the four earlier events because the fifth arrives after recording
            // was switched off.
            Assert.Equal(4, core.EventList.Count);
        }

        [Fact]
        public void RecordMinimumEventsKeepsOnlyStateAndPhysics()
        {
            XRayCore core = Record(new XRayCore { RecordMinimumEvents = true }, AllKinds());
            // Of the four kinds fed in, bebop and user are expected to be dropped.
            Assert.Equal(new[] { typeof(StateEventInfo), typeof(PhysicsEventInfo) }, Kinds(core.EventList));
        }

        [Fact]
        public void RingBufferDropsTheOldestOnceFull()
        {
            // 101 events go in and events.Skip(1) leaves 100, so the test expects the buffer to
            // hold 100 and to drop only the oldest one.
            XRayEventInfo[] events = Enumerable.Range(0, 101).Select(i => new StateEventInfo()).ToArray();
            XRayCore core = Record(new XRayCore { UseRingBuffer = true }, events);
            Assert.Equal(events.Skip(1), core.EventList);
        }

        [Fact]
        public void EachKindRaisesItsOwnEvent()
        {
            List<string> raised = new List<string>();
            XRayCore core = new XRayCore();
            core.StateEventInfoReceived += (sender, e) => raised.Add("state");
            core.PhysicsEventInfoReceived += (sender, e) => raised.Add("physics");
            core.BebopEventInfoReceived += (sender, e) => raised.Add("bebop");
            core.UserEventInfoReceived += (sender, e) => raised.Add("user");

            Record(core, AllKinds());
            // The handlers are expected to fire once for each event, in the order the events were
            // fed.
            Assert.Equal(new[] { "state", "physics", "bebop", "user" }, raised);
        }

        [Fact]
        public void NewRecordingIsDirtyUntilSaved()
        {
            XRayCore core = new XRayCore();
            core.CreateRecordingProperty("host", false);
            // A property that was just created, with no events yet, is expected not to count as
            // dirty. One recorded event makes it dirty, and saving clears the flag.
            Assert.False(core.IsDirty);

            Record(core, new StateEventInfo());
            Assert.True(core.IsDirty);

            core.SaveAs(new MemoryStream());
            Assert.False(core.IsDirty);
        }

        [Fact]
        public void ClearEventsClearsPropertiesOnlyWhenAsked()
        {
            XRayCore core = Record(new XRayCore { SgSetup = new SgSetup() }, AllKinds());
            core.CreateRecordingProperty("host", false);

            // With false, only the events go, and the recording property and setup stay.
            core.ClearEvents(false);
            Assert.Empty(core.EventList);
            Assert.NotNull(core.RecordingProperty);
            Assert.NotNull(core.SgSetup);

            core.ClearEvents(true);
            Assert.Null(core.RecordingProperty);
            Assert.Null(core.SgSetup);
        }

        [Fact]
        public void SaveAsThenOpenFileRestoresTheRecording()
        {
            XRayCore core = Record(new XRayCore { SgSetup = new SgSetup() }, AllKinds());
            core.CreateRecordingProperty("host", true);

            // SaveAs is passed as a method group that fits Action<Stream>.
            XRayCore opened = Reopen(core.SaveAs);
            Assert.Equal(Kinds(core.EventList), Kinds(opened.EventList));
            Assert.Equal("host", opened.RecordingProperty.HostName);
            Assert.True(opened.RecordingProperty.ServerSideBuffering);
            Assert.NotEqual(default(DateTime), opened.RecordingProperty.Saved);
            Assert.False(opened.RecordingProperty.Dirty);
            Assert.NotNull(opened.SgSetup);

            // Opened into a core that holds a setup.
            Reopen(Record(new XRayCore(), new UserEventInfo()).SaveAs, opened);
            // The second recording never had CreateRecordingProperty called. Opening it still
            // replaces the previous host with "" and clears the setup, so old values are not kept.
            Assert.Equal("", opened.RecordingProperty.HostName);
            Assert.Null(opened.SgSetup);
        }

        [Fact]
        public void SaveOnlyStateAndPhysicsEventsLeavesTheCoreDirty()
        {
            XRayCore core = Record(new XRayCore(), AllKinds());
            core.CreateRecordingProperty("host", false);

            // Only state and physics events are written, and the source core is expected to stay
            // dirty afterwards.
            XRayCore opened = Reopen(core.SaveOnlyStateAndPhysicsEvents);
            Assert.Equal(new[] { typeof(StateEventInfo), typeof(PhysicsEventInfo) }, Kinds(opened.EventList));
            Assert.False(opened.RecordingProperty.Dirty);
            Assert.True(core.IsDirty);

            // Saved after the properties were cleared.
            core.ClearEvents(true);
            // After ClearEvents(true) the recording property is null. Saving must still work, and
            // the one new event must come back.
            Assert.Single(Reopen(Record(core, new StateEventInfo()).SaveOnlyStateAndPhysicsEvents).EventList);
        }

        [Fact]
        public void OpenFileReadsTheOlderFormats()
        {
            BinaryFormatter bf = new BinaryFormatter();
            // The oldest format is a bare event list with no properties. Opening it is expected to
            // give host "---", Created of DateTime.MinValue, not dirty, and to clear the setup the
            // core held.
            XRayCore bare = Reopen(stream => bf.Serialize(stream, new List<XRayEventInfo>(AllKinds())), new XRayCore { SgSetup = new SgSetup() });
            Assert.Equal(Kinds(AllKinds()), Kinds(bare.EventList));
            Assert.Equal("---", bare.RecordingProperty.HostName);
            Assert.Equal(DateTime.MinValue, bare.RecordingProperty.Created);
            Assert.False(bare.RecordingProperty.Dirty);
            Assert.Null(bare.SgSetup);

            // In this format, each event is serialized on its own into a byte array, and the list
            // is stored under "EventList" in a dictionary.
            List<byte[]> serialized = new List<byte[]>();
            foreach (XRayEventInfo info in AllKinds())
            {
                MemoryStream one = new MemoryStream();
                bf.Serialize(one, info);
                serialized.Add(one.ToArray());
            }
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("EventList", serialized);
            dic.Add("RecordingProperty", new RecordingProperty("host", DateTime.Now, false));
            XRayCore bytes = Reopen(stream => bf.Serialize(stream, dic));
            Assert.Equal(Kinds(AllKinds()), Kinds(bytes.EventList));

            // A file may hold only the types that XRay saves.
            dic.Add("Version", new Version(1, 0));
            // Version is neither in RecordingBinder's allowed list nor in the assembly of
            // XRayEventInfo, which is the case where the binder throws a SerializationException.
            Assert.Throws<SerializationException>(() => Reopen(stream => bf.Serialize(stream, dic)));
        }
    }
}
