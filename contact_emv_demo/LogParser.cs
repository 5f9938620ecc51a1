/*
 * Splits one log line into its timestamp and a list of two-digit uppercase hex bytes, timestamp
 * first, which is the shape LogInterpreter.interpret reads.
 */
using System;
using System.Collections.Generic;

namespace contact_emv_demo
{
    class LogParser : IParser<string, string> 
    {
        public List<string> parse(string dataStream)
        {
            List<string> returnValue = new List<string>();

            //get timestamp
            string timestamp = dataStream.Contains("OUT") ? dataStream.Substring(0, 17) : dataStream.Substring(0, 16);
            returnValue.Add(timestamp);

            //get stream isolated
            string stream = dataStream.Contains("OUT") ? dataStream.Substring(18, dataStream.Length - 18).ToUpper() : dataStream.Substring(17, dataStream.Length - 17).ToUpper();

            //seperate stream into byte tuples
            for (int i = 0; i < stream.Length; i+=2)
                returnValue.Add(String.Format("{0}{1}", stream[i], stream[i+1]));

            return returnValue;
        }
    }
}
