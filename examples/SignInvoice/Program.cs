// Signs one invoice fetched from the e-invoice web service, as a caller of TeltaRix does.
// Usage: SignInvoice <server address> <partner GUID> <partner token> <certificate serial> <invoice GUID>
using System;
using TeltaRix;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("Usage: SignInvoice <server address> <partner GUID> <partner token> <certificate serial> <invoice GUID>");
            return 2;
        }
        new DaltatixSignClass(args[0], args[1], args[2], args[3]);
        bool signed = DaltatixSignClass.Verify(args[4]);
        Console.WriteLine(signed);
        if (signed)
            foreach (var invoice in DaltatixSignClass.SignedInvoices)
                Console.WriteLine(invoice.DataXML);
        else
            Console.Error.WriteLine(DaltatixSignClass.ErrorMessage);
        return signed ? 0 : 1;
    }
}
