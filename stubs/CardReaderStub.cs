// STAND-IN for the USB card reader, which these machines lack. It is not an emulator: it holds no
// EMV logic and no stored settings. It answers each command payload with the reply scripted for the
// longest matching command prefix, then sends the payloads scripted after that reply as unsolicited
// frames (transaction results, swipes), which reach the SDK's listener. It answers in kind: a command
// framed in the NGA layout gets a framed reply, raw bytes a raw one; unsolicited data is framed.
//
// The script is the file named by the environment variable IDT_READER_SCRIPT, or text given to
// load(). One line per command prefix, hex with spaces allowed, '#' starts a comment:
//     <command prefix> => <reply payload> | <unsolicited payload> | ...
// A command with no line, or a line with an empty reply, gets no reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IDTechSDK
{
    public class CardReaderStub
    {
        class ScriptLine
        {
            public byte[] prefix;
            public byte[] reply;
            public List<byte[]> sendAfter;
        }

        List<ScriptLine> script = new List<ScriptLine>();

        /// <summary>The command payloads received, in order.</summary>
        public readonly List<byte[]> received = new List<byte[]>();

        /// <summary>Raised with each unsolicited frame.</summary>
        public event Action<byte[]> frameSent;

        // how long the reader takes before each unsolicited frame
        public int latencyMs = 100;

        public CardReaderStub()
        {
            string path = Environment.GetEnvironmentVariable("IDT_READER_SCRIPT");
            if (!string.IsNullOrEmpty(path))
                load(File.ReadAllText(path));
        }

        static byte[] hex(string text)
        {
            return Common.getByteArray(text.Replace(" ", "").Trim());
        }

        public void load(string scriptText)
        {
            List<ScriptLine> lines = new List<ScriptLine>();
            foreach (string raw in scriptText.Split('\n'))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                string[] sides = line.Split(new[] { "=>" }, StringSplitOptions.None);
                string[] payloads = (sides.Length > 1 ? sides[1] : "").Split('|');
                byte[] reply = hex(payloads[0]);
                lines.Add(new ScriptLine
                {
                    prefix = hex(sides[0]),
                    reply = reply.Length > 0 ? reply : null,
                    sendAfter = payloads.Skip(1).Select(hex).ToList()
                });
            }
            script = lines;
            lock (received)
                received.Clear();
        }

        /// <summary>
        /// Takes what the host wrote (a framed payload, or raw bytes) and returns the reply in the same
        /// form, or null for none.
        /// </summary>
        public byte[] exchange(byte[] written)
        {
            byte[] unframed = IDTechComm.payload(written);
            bool framed = unframed != null;
            byte[] command = unframed ?? written;
            lock (received)
                received.Add(command);

            ScriptLine match = script
                .Where(line => line.prefix.Length <= command.Length && line.prefix.SequenceEqual(command.Take(line.prefix.Length)))
                .OrderByDescending(line => line.prefix.Length)
                .FirstOrDefault();
            if (match == null)
                return null;

            if (match.sendAfter.Count > 0)
            {
                Task.Run(() =>
                {
                    foreach (byte[] payload in match.sendAfter)
                    {
                        Thread.Sleep(latencyMs);
                        Action<byte[]> sent = frameSent;
                        if (sent != null)
                            sent(IDTechComm.frame(payload));
                    }
                });
            }
            if (match.reply == null)
                return null;
            return framed ? IDTechComm.frame(match.reply) : match.reply;
        }
    }
}
