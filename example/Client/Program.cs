/*
 * Console client that calls Greet on the IGreeter service through DynamicProxy and prints the
 * reply. It sends the user name and password as credentials and the tenant code as a TENANTCODE
 * message header. The exit code is 2 for too few arguments, 1 when the call throws and 0 on
 * success.
 */
namespace Example.Client
{
    using System;
    using Example.Service;
    using PELTANIX.Service.Extensions;

    public static class Program
    {
        // Example.Client.exe USER PASSWORD NAME TENANTCODE [URL] [PERFORMANCE-LOGGING-GUID]
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example.Client.exe USER PASSWORD NAME TENANTCODE [URL] [PERFORMANCE-LOGGING-GUID]");
                return 2;
            }
            // The endpoint name is the contract's type name, "IGreeter". The fifth argument, when
            // given, is passed as the URL.
            using (var proxy = new DynamicProxy<IGreeter>(typeof(IGreeter).Name, args.Length > 4 ? args[4] : string.Empty))
            {
                proxy.UserName = args[0];
                proxy.Password = args[1];
                proxy.MessageHeaderValues["TENANTCODE"] = args[3];
                if (args.Length > 5)
                {
                    // The service side stores a performance_metrics row tagged with this GUID, as
                    // ExampleServiceTests checks.
                    proxy.MessageHeaderValues["__PerformanceLoggingGUID"] = args[5];
                }
                try
                {
                    Console.WriteLine(proxy.Client.Greet(args[2]));
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
        }
    }
}
