/*
 * Reads a file path and a list of event kinds from the command line, records those events in an
 * XRayCore and saves the recording to the path. It then opens that path in a new core and prints
 * the host name, the save time and each event's type. If only a path is given, nothing is recorded
 * and the existing file is just read back. No arguments, or any unknown kind, prints the usage
 * line and returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.XRay.Example
{
    /// <summary>
    /// Uses XRayCore as its caller does. It plays the instrument's part: it hands
    /// each given kind of event to the callback, saves the recording and opens it again.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            List<XRayEventInfo> events = new List<XRayEventInfo>();
            // args[0] is the file path, so event kinds start at index 1.
            for (int i = 1; i < args.Length; i++)
            {
                events.Add(NewEvent(args[i]));
            }
            // NewEvent returns null for an unknown kind, so one misspelt kind rejects the whole
            // run; for example "out.bin state foo" prints the usage line.
            if (args.Length == 0 || events.Contains(null))
            {
                Console.WriteLine("usage: XRayExample FILE [state|physics|bebop|user]...");
                return 1;
            }

            // With only a path such as "out.bin", this block is skipped and the file below is
            // opened as it stands, so it must already exist.
            if (events.Count != 0)
            {
                XRayCore core = new XRayCore();
                core.CreateRecordingProperty(Environment.MachineName, false);
                // Recording must be on before the callback runs; the tests expect events passed
                // while it is off not to be added.
                core.IsRecording = true;
                core.StateEventInfoReceived += (sender, e) => Console.WriteLine("received: state");
                core.PhysicsEventInfoReceived += (sender, e) => Console.WriteLine("received: physics");
                core.BebopEventInfoReceived += (sender, e) => Console.WriteLine("received: bebop");
                core.UserEventInfoReceived += (sender, e) => Console.WriteLine("received: user");
                foreach (XRayEventInfo info in events)
                {
                    // The sender is passed as null, the same way the tests call it.
                    core.StateInformationCallback(null, info);
                }
                using (FileStream stream = File.Create(args[0]))
                {
                    core.SaveAs(stream);
                }
            }

            // A new core is used, so the printed values come only from the saved file.
            XRayCore opened = new XRayCore();
            using (FileStream stream = File.OpenRead(args[0]))
            {
                opened.OpenFile(stream);
            }
            Console.WriteLine("host: " + opened.RecordingProperty.HostName);
            Console.WriteLine("saved: " + opened.RecordingProperty.Saved);
            foreach (XRayEventInfo info in opened.EventList)
            {
                Console.WriteLine(info.GetType().Name);
            }
            return 0;
        }

        /// <summary>
        /// Makes the event of a kind, or null for an unknown kind.
        /// </summary>
        /// <param name="kind"></param>
        private static XRayEventInfo NewEvent(string kind)
        {
            switch (kind)
            {
                case "state": return new StateEventInfo();
                case "physics": return new PhysicsEventInfo();
                case "bebop": return new BebopEventInfo();
                case "user": return new UserEventInfo();
                default: return null;
            }
        }
    }
}
