using System;
using RalbeTia;
using RalbeTia.Activate;

// A caller of the 2024 licence store: creates a licence for a code, activates it on each PC,
// then checks it and returns the first PC's seat.
// Usage: mono Example.exe CODE SEATS PC [PC ...]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: Example.exe CODE SEATS PC [PC ...]");
            return 2;
        }
        string code = args[0];

        DBCodeInsertResult created = new Brametix2024LicFactory().Insert(code, int.Parse(args[1]));
        Console.WriteLine($"create {code} with {args[1]} seats: {created.Status}");

        var store = new Brametix2024LicStore(new DnsAddress2024(), DatabaseAuth.DB2024Schema2019());
        for (int i = 2; i < args.Length; i++)
        {
            var activated = (ActivationResponse)store.Evaluate(new ActivationRequest { code = new LicenseCode(code), PC = args[i] });
            Console.WriteLine($"activate on {args[i]}: {activated.status}, seats {activated.state}, first activation {activated.timeStamp}");
        }

        var checkedLicense = (CheckResponse)store.Evaluate(new CheckRequest { code = new LicenseCode(code), PC = args[2] });
        Console.WriteLine($"check: {checkedLicense.status}, licence {checkedLicense.state}");

        var returned = (ReturnResponse)store.Evaluate(new ReturnRequest { code = new LicenseCode(code), PC = args[2] });
        Console.WriteLine($"return from {args[2]}: {returned.status}, {returned.state}");
        return 0;
    }
}
