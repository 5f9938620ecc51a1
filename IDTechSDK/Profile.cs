/*
 * Keeps one shared IDTechComm for each pair of device type and interface. The instance is made on
 * the first request and reused after that. Pause and resume pass through to
 * IDTechComm.holdListener as true and false.
 */
using System.Collections.Generic;

namespace IDTechSDK
{
    /// <summary>
    /// One transport state for each device type and interface, and the hold on the reader's listener.
    /// </summary>
    public static class Profile
    {
        static readonly Dictionary<KeyValuePair<IDT_DEVICE_Types, DEVICE_INTERFACE_Types>, IDTechComm> comms = new Dictionary<KeyValuePair<IDT_DEVICE_Types, DEVICE_INTERFACE_Types>, IDTechComm>();

        public static IDTechComm getComm(IDT_DEVICE_Types deviceType, DEVICE_INTERFACE_Types interfaceType)
        {
            KeyValuePair<IDT_DEVICE_Types, DEVICE_INTERFACE_Types> key = new KeyValuePair<IDT_DEVICE_Types, DEVICE_INTERFACE_Types>(deviceType, interfaceType);
            // The lock makes the look-up and the insert one step, so two threads asking for the
            // same new pair get the same instance. Entries are never removed.
            lock (comms)
            {
                IDTechComm comm;
                if (!comms.TryGetValue(key, out comm))
                    comms[key] = comm = new IDTechComm();
                return comm;
            }
        }

        public static void pauseListen()
        {
            IDTechComm.holdListener(true);
        }

        public static void resumeListen()
        {
            IDTechComm.holdListener(false);
        }
    }
}
