using System.Collections.Generic;
using System.Linq;
using IDTechSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads a script into the reader stand-in and reads back the commands the reader received.
    /// </summary>
    static class Reader
    {
        public static void script(string text)
        {
            IDTechComm.reader.load(text);
        }

        public static List<string> received()
        {
            lock (IDTechComm.reader.received)
                return IDTechComm.reader.received.Select(b => Common.getHexStringFromBytes(b).ToUpper()).ToList();
        }

        public static byte[] hex(string text)
        {
            return Common.getByteArray(text.Replace(" ", ""));
        }
    }
}
