// Starts the key-injection service stand-in (RkiServiceStub.cs) until Enter is pressed.
using System;
using RkiService;

// dotnet run --project stubs/RkiService -- PORT COMMAND COMMAND4 COMMAND5 [REFUSE_AT_STEP ERROR_CODE]
if (args.Length != 4 && args.Length != 6)
{
    Console.Error.WriteLine("usage: PORT COMMAND COMMAND4 COMMAND5 [REFUSE_AT_STEP ERROR_CODE]");
    return 2;
}
using (RkiServiceStub service = new RkiServiceStub(args[1], args[2], args[3], args.Length == 6 ? args[4] : null, args.Length == 6 ? args[5] : null, int.Parse(args[0])))
{
    Console.WriteLine("Key-injection service stand-in at " + service.baseUrl + " (set IDT_RKI_URL to it); Enter stops it.");
    Console.ReadLine();
}
return 0;
