namespace PELTANIX.VUE.Common.Business
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Xml.Linq;
    using Npgsql;

    /// <summary>
    /// Business layer for service tracking and performance logging of one tenant, stored in the
    /// database named by the "Common" connection string (schema: CommonBLL.sql).
    /// </summary>
    public class CommonBLL
    {
        private static readonly XNamespace TrackingNamespace = "http://www.ecssi.org";

        // The tracking record's children; each is also a column of service_tracking.
        private static readonly string[] TrackingFields = { "TENANTCODE", "SERVICENAME", "SERVICEMETHODNAME", "SERVICECONTRACTNAME", "ENDPOINTCLIENTIPADDRESS", "STATE", "REQUEST", "RESPONSE", "STARTTIME", "ENDTIME" };

        private readonly string _tenantCode;

        public CommonBLL(string tenantCode)
        {
            _tenantCode = tenantCode ?? string.Empty;
        }

        /// <summary>
        /// An empty tracking record for the caller to fill.
        /// </summary>
        public XElement GetServiceTrackingSource()
        {
            return new XElement(TrackingNamespace + "SERVICETRACKING", TrackingFields.Select(field => new XElement(TrackingNamespace + field)));
        }

        /// <summary>
        /// Stores a filled tracking record as one row of service_tracking.
        /// </summary>
        public void SaveServiceTrackingInfo(XElement trackingSource)
        {
            string commandText = string.Format("INSERT INTO service_tracking ({0}) VALUES ({1})", string.Join(", ", TrackingFields), string.Join(", ", TrackingFields.Select(field => "@" + field)));
            Execute(commandText, command =>
            {
                foreach (string field in TrackingFields)
                {
                    command.Parameters.AddWithValue(field, (string)trackingSource.Element(TrackingNamespace + field) ?? string.Empty);
                }
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Stores one performance record (the ROOT element as xml) for the module.
        /// </summary>
        public void LogPerformanceMetrics(string commandText, string module)
        {
            Execute("INSERT INTO performance_metrics (module, metrics) VALUES (@module, CAST(@metrics AS xml))", command =>
            {
                command.Parameters.AddWithValue("module", module);
                command.Parameters.AddWithValue("metrics", commandText);
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// The tenant's performance logging switch for the module; false when no row is set.
        /// </summary>
        public bool IsPerformanceLoggingEnabled(string module)
        {
            return Execute("SELECT enabled FROM performance_logging_settings WHERE tenant_code = @tenantCode AND module = @module", command =>
            {
                command.Parameters.AddWithValue("tenantCode", _tenantCode);
                command.Parameters.AddWithValue("module", module);
                return command.ExecuteScalar() as bool? ?? false;
            });
        }

        private static T Execute<T>(string commandText, Func<NpgsqlCommand, T> run)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Common"].ConnectionString))
            using (var command = new NpgsqlCommand(commandText, connection))
            {
                connection.Open();
                return run(command);
            }
        }
    }
}
