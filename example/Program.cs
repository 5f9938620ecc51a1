/*
 * Runs the SDK from a console. Main loads the reader script, registers the callback and sends the
 * first commands, then blocks on done. Meanwhile the callback answers each result with the next
 * step.
 */
using System;
using System.IO;
using System.Threading;
using Augusta_emv;
using IDTechSDK;

// Reads the kernel version and runs one contact EMV transaction to its result, against the card
// reader stand-in and the script beside this program.
class Program
{
    /// <summary>
    /// Set by the callback when the run is over: either a callback with no card data, or a result
    /// that is neither start success nor go-online.
    /// </summary>
    static readonly ManualResetEventSlim done = new ManualResetEventSlim();

    static void Main()
    {
        IDTechComm.reader.load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "reader-script.txt")));
        IDT_Device.setCallback(onReaderEvent);

        string version = null;
        RETURN_CODE rc = IDTech_emv.emv_getEMVKernelVersion(ref version);
        Console.WriteLine("Kernel version: " + version + " (" + rc + ")");

        rc = IDTech_emv.emv_startTransaction(12.50, 0, 2, 0, 30, null, false);
        Console.WriteLine("Start transaction: " + rc);
        // Waits only after a successful start, for at most 10000 ms; a failed start ends Main at
        // once.
        if (rc == RETURN_CODE.SUCCESS && !done.Wait(10000))
            Console.WriteLine("No result from the reader");
    }

    static void onReaderEvent(DeviceState state, byte[] data, IDTTransactionData cardData, object emvCallback, RETURN_CODE result)
    {
        if (cardData == null)
        {
            Console.WriteLine("Reader: " + state + " " + result);
            done.Set();
            return;
        }

        Console.WriteLine("Result: " + cardData.emv_resultCode);
        if (cardData.emv_unencryptedTags != null)
            foreach (var tag in Common.processTLVUnencrypted(cardData.emv_unencryptedTags))
                Console.WriteLine("  " + tag.Key + " = " + tag.Value);

        // Each follow-up is sent from inside the callback, and its result arrives as a further
        // callback.
        if (cardData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_START_TRANS_SUCCESS)
            Console.WriteLine("Authenticate: " + IDTech_emv.emv_authenticateTransaction(null));
        else if (cardData.emv_resultCode == EMV_RESULT_CODE.EMV_RESULT_CODE_GO_ONLINE)
            Console.WriteLine("Complete (authorisation code 00): " + IDTech_emv.emv_completeTransaction(false, Common.getByteArray("3030"), null, null, null));
        else
            done.Set();
    }
}
