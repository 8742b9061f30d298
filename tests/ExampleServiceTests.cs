/*
 * Integration tests against the example Greeter service, which must already be running, and the
 * "Common" database. Each call goes through Call, which sets the credentials and the TENANTCODE
 * header on a DynamicProxy. The tests then look for the logged call in the day's service log file
 * or in the service_tracking and performance_metrics tables. Each test uses a fresh UniqueName
 * value as the name it sends, so a search matches this call's entry and not entries left by
 * earlier runs.
 */
namespace PELTANIX.Service.Extensions.Tests
{
    using System;
    using System.Configuration;
    using System.IO;
    using Example.Service;
    using Npgsql;
    using PELTANIX.VUE.Common.Business;
    using Xunit;

    /// <summary>
    /// Calls the example service that example/start.sh hosts, and reads what its
    /// ServiceLoggingEndPointBehaviour logged.
    /// </summary>
    public class ExampleServiceTests
    {
        private const string Tenant = "EXAMPLE";

        /// <summary>
        /// The default password is the one the service accepts. OnlyTheRightPasswordIsAnswered
        /// passes a different one to see the call refused.
        /// </summary>
        private static string Call(string name, Func<IGreeter, string, string> operation, string password = "greeter-password", string performanceLoggingGuid = null)
        {
            using (var proxy = new DynamicProxy<IGreeter>())
            {
                proxy.UserName = "greeter";
                proxy.Password = password;
                proxy.MessageHeaderValues["TENANTCODE"] = Tenant;
                if (performanceLoggingGuid != null)
                {
                    proxy.MessageHeaderValues["__PerformanceLoggingGUID"] = performanceLoggingGuid;
                }
                return operation(proxy.Client, name);
            }
        }

        private static string UniqueName()
        {
            // The result is "N" followed by 32 hex digits without hyphens, so it is unique for
            // each call.
            return "N" + Guid.NewGuid().ToString("N");
        }

        private static long Count(string commandText, string value)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Common"].ConnectionString))
            using (var command = new NpgsqlCommand(commandText, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("value", value);
                return (long)command.ExecuteScalar();
            }
        }

        private static string LogEntryOf(string name)
        {
            // The log file is named by today's local date in yyyyMMdd form and lies four
            // directories above the test binaries' directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/Service/Logs", DateTime.Now.ToString("yyyyMMdd") + "_ServiceLog.txt");
            string log = File.ReadAllText(path);
            // The search starts at the first occurrence of the name and backs up to the nearest
            // "TENANTCODE:" before it, which is where that call's entry begins.
            int start = log.LastIndexOf("TENANTCODE:", log.IndexOf(name, StringComparison.Ordinal), StringComparison.Ordinal);
            int end = log.IndexOf("TENANTCODE:", start + 1, StringComparison.Ordinal);
            // The entry runs to the next "TENANTCODE:", or to the end of the file when it is the
            // last entry.
            return end < 0 ? log.Substring(start) : log.Substring(start, end - start);
        }

        [Fact]
        public void FileLoggerWritesTheCallAndLeavesOutWhatServiceLoggerXmlTurnsOff()
        {
            string name = UniqueName();
            Assert.Equal("Hello, " + name + "!", Call(name, (client, n) => client.Greet(n)));
            string entry = LogEntryOf(name);
            Assert.Contains("TENANTCODE: EXAMPLE", entry);
            Assert.Contains("SERVICENAME: Greeter.svc", entry);
            Assert.Contains("SERVICEMETHODNAME: Greet", entry);
            Assert.Contains("SERVICECONTRACTNAME: IGreeter", entry);
            // The request is logged as the SOAP body element in the default tempuri.org namespace.
            Assert.Contains("REQUEST: <Greet xmlns=\"http://tempuri.org/\"><name>" + name + "</name></Greet>", entry);
            Assert.Contains("<GreetResult>Hello, " + name + "!</GreetResult>", entry);

            string farewellName = UniqueName();
            Assert.Equal("Goodbye, " + farewellName + ".", Call(farewellName, (client, n) => client.Farewell(n)));
            entry = LogEntryOf(farewellName);
            Assert.Contains("SERVICEMETHODNAME: Farewell", entry);
            Assert.Contains("REQUEST: <Farewell", entry);
            // ServiceLogger.xml turns off the Farewell response, so this entry has no RESPONSE
            // field at all.
            Assert.DoesNotContain("RESPONSE:", entry);
        }

        [Fact]
        public void DatabaseLoggerChosenByTheServicesLoggerKeyStoresOneTrackingRow()
        {
            string name = UniqueName();
            Call(name, (client, n) => client.Greet(n));
            // The unique name must appear in both the request and the response of exactly one row.
            Assert.Equal(1, Count("SELECT count(*) FROM service_tracking WHERE tenantcode = 'EXAMPLE' AND servicemethodname = 'Greet' AND servicecontractname = 'IGreeter' AND request LIKE '%' || @value || '%' AND response LIKE '%' || @value || '%'", name));
        }

        [Fact]
        public void PerformanceLoggingStoresOneRowWithTheCallersGuid()
        {
            string guid = Guid.NewGuid().ToString();
            Call(UniqueName(), (client, n) => client.Greet(n), performanceLoggingGuid: guid);
            // xpath returns an array of matches, and [1] takes the first one as text. The GUID and
            // the tenant must both match in a single row for module WCF.
            Assert.Equal(1, Count("SELECT count(*) FROM performance_metrics WHERE module = 'WCF' AND (xpath('/ROOT/PerfLoggGUID/text()', metrics))[1]::text = @value AND (xpath('/ROOT/TenantCode/text()', metrics))[1]::text = 'EXAMPLE'", guid));
        }

        [Fact]
        public void OnlyTheRightPasswordIsAnswered()
        {
            Assert.Equal("Hello, Ada!", Call("Ada", (client, n) => client.Greet(n)));
            // The refusal reaches the client as an exception whose message contains
            // "unauthorized", in any letter case.
            var refused = Assert.ThrowsAny<Exception>(() => Call("Ada", (client, n) => client.Greet(n), password: "wrong-password"));
            Assert.Contains("unauthorized", refused.Message, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void PerformanceLoggingIsOffForATenantWithoutASwitch()
        {
            // This needs a switch row for EXAMPLE and WCF in performance_logging_settings. A fresh
            // tenant name has no row, so the result falls back to false.
            Assert.True(new CommonBLL(Tenant).IsPerformanceLoggingEnabled("WCF"));
            Assert.False(new CommonBLL(UniqueName()).IsPerformanceLoggingEnabled("WCF"));
        }
    }
}
