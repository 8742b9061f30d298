/*
 * Logs service calls on the server side in two steps. On each request it matches the operation
 * against ServiceLogger.xml at the site root, reads the request body and start time and may start
 * a stopwatch, packing these into a five-item tuple that WCF hands back as the correlation state.
 * When the reply is sent, that tuple selects loggers that write a daily text file or a record
 * through CommonBLL, and, if the tenant has performance logging on, a timing record is sent. The
 * rule document is held in the ASP.NET cache and the flag in MemoryCache; errors are logged and
 * swallowed.
 */
namespace PELTANIX.Service.Extensions
{
    using System;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;
    using System.Xml.Linq;
    using System.IO;
    using System.ServiceModel;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Linq;
    using System.Text;
    using PELTANIX.Common.Logging;
    using PELTANIX.VUE.Common.Business;
    using System.Diagnostics;
    using System.Web.Caching;
    using System.Globalization;
    using System.Runtime.Caching;

    public class ServiceMessageInspector : IDispatchMessageInspector
    {
        #region Constants

        /// <summary>
        /// Prefix of the MemoryCache key for the per-tenant performance flag;
        /// IsPerformanceLoggingEnabled appends '_' and the tenant code, so an empty tenant gives
        /// the prefix plus a trailing underscore.
        /// </summary>
        internal const string PERFORMANCE_LOGGING_CACHE_KEY = "PERFORMANCE_LOGGING_CACHE_KEY";

        // Replies that finish together write the daily file one at a time.
        private static readonly object LogFileLock = new object();

        #endregion

        /// <summary>
        /// Runs before the operation and builds the correlation state for BeforeSendReply: Item1
        /// request body, Item2 start time, Item3 matched method element, Item4 loggers element,
        /// Item5 running stopwatch. Every path, the catch included, returns a tuple, with null
        /// items for whatever does not apply.
        /// </summary>
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            try
            {
                string cacheKeyForServiceLogger = "LOGSERVICEMETHODS";

                XDocument loggerDocument = null;
                // The rule document is read from disk once and cached for two hours from loading
                // (absolute, not sliding); when the file is missing nothing is cached, so the
                // existence check repeats on every request.
                if (HttpContext.Current.Cache[cacheKeyForServiceLogger] != null)
                {
                    loggerDocument = HttpContext.Current.Cache[cacheKeyForServiceLogger] as XDocument;
                }
                else
                {
                    string loggerPath = string.Format("{0}/ServiceLogger.xml", HttpContext.Current.Server.MapPath("~/"));
                    FileInfo loggerFiles = new FileInfo(loggerPath);
                    if (loggerFiles.Exists)
                    {
                        loggerDocument = XDocument.Load(loggerPath);

                        HttpContext.Current.Cache.Add(cacheKeyForServiceLogger, loggerDocument, null, DateTime.Now.AddHours(2), Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                    }
                }

                if (loggerDocument != null)
                {
                    XElement serviceElement = null;

                    // Matches on the host's first base address and the part of the SOAP action
                    // after its last '/', e.g. an action ending .../IOrders/GetOrder yields
                    // GetOrder.
                    serviceElement = GetMatchedServiceElement(loggerDocument, instanceContext.Host.BaseAddresses[0].AbsoluteUri, request.Headers.Action.Substring(request.Headers.Action.LastIndexOf("/") + 1));

                    // Read before the operation runs because a message body can be consumed only
                    // once; GetMessageBody swaps in a fresh copy so dispatch can still read it.
                    string messageBody = GetMessageBody(ref request);

                    // The tenant comes from a TENANTCODE header in the empty namespace; without
                    // one it is the empty string, which still keys the performance cache and
                    // CommonBLL.
                    int headerIndex = request.Headers.FindHeader("TENANTCODE", string.Empty);
                    string tenantCode = headerIndex >= 0 ? OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex) : string.Empty;

                    // With a matched method the full state is kept for the reply loggers; without
                    // one only a stopwatch is returned, and only when performance logging is on,
                    // otherwise control falls through to the empty tuple at the end.
                    if (serviceElement != null)
                    {
                        if (IsPerformanceLoggingEnabled("WCF", tenantCode))
                        {
                            var watch = Stopwatch.StartNew();
                            return Tuple.Create<string, DateTime, XElement, XElement, Stopwatch>(messageBody, DateTime.Now, serviceElement, loggerDocument.Root.Element("loggers"), watch);
                        }
                        else
                        {
                            return Tuple.Create<string, DateTime, XElement, XElement, Stopwatch>(messageBody, DateTime.Now, serviceElement, loggerDocument.Root.Element("loggers"), null);
                        }
                    }
                    else
                    {
                        if (IsPerformanceLoggingEnabled("WCF", tenantCode))
                        {
                            var watch = Stopwatch.StartNew();
                            return Tuple.Create<string, DateTime, XElement, XElement, Stopwatch>(null, DateTime.Now, null, null, watch);
                        }
                    }
                }
                else
                {
                    // No rule document, so only performance timing can apply and the tenant is
                    // read straight from the operation context.
                    int headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader("TENANTCODE", string.Empty);
                    string tenantCode = headerIndex >= 0 ? OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex) : string.Empty;

                    if (IsPerformanceLoggingEnabled("WCF", tenantCode))
                    {
                        var watch = Stopwatch.StartNew();
                        return Tuple.Create<string, DateTime, XElement, XElement, Stopwatch>(null, DateTime.Now, null, null, watch);
                    }

                }
            }
            catch (Exception ex)
            {
                LogUtilityManager.Error(ex);
            }

            // Fallback for unmatched, untimed or failed requests; with every item but the time
            // null, BeforeSendReply writes neither a logger record nor a timing record.
            return Tuple.Create<string, DateTime, XElement, XElement, Stopwatch>(null, DateTime.Now, null, null, null);
        }

        /// <summary>
        /// Runs after the operation with the tuple from AfterReceiveRequest; writes a record to
        /// each matching logger, then the performance metric. Any exception is logged and swallowed
        /// so the reply is still sent.
        /// </summary>
        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            try
            {
                if (correlationState != null && reply != null)
                {
                    Tuple<string, DateTime, XElement, XElement, Stopwatch> state = correlationState as Tuple<string, DateTime, XElement, XElement, Stopwatch>;

                    // Request and response are each logged unless the method element sets
                    // logRequest or logResponse to exactly "0"; any other value or a missing
                    // attribute means log, and with no element both flags are false.
                    bool isNotLogRequest = state.Item3 != null && state.Item3.Attribute("logRequest") != null && state.Item3.Attribute("logRequest").Value == "0";
                    bool isNotLogResponse = state.Item3 != null && state.Item3.Attribute("logResponse") != null && state.Item3.Attribute("logResponse").Value == "0";

                    int headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader("TENANTCODE", string.Empty);
                    string tenantCode = headerIndex >= 0 ? OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex) : string.Empty;

                    string serviceName = OperationContext.Current.Host.BaseAddresses[0].AbsoluteUri;
                    // Splitting on '/' with empty entries dropped makes the last segment the
                    // method and the one before it the contract, e.g. .../IOrders/GetOrder gives
                    // GetOrder and IOrders; an action with fewer than two segments makes the
                    // indexing below throw, ending in the catch.
                    string[] serviceMethod = OperationContext.Current.IncomingMessageHeaders.Action.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // The remote endpoint property may be absent, in which case the client address
                    // is written as empty.
                    RemoteEndpointMessageProperty remoteEndpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                    // The logger block runs unless both request and response are turned off; it
                    // also needs a loggers element, which is set only when a method element
                    // matched.
                    if (!isNotLogRequest || !isNotLogResponse)
                    {
                        if (state.Item4 != null)
                        {
                            string loggerkey = state.Item3.Attribute("loggerKey") != null ? state.Item3.Attribute("loggerKey").Value : string.Empty;

                            // A logger applies when it has no key, its key is "*", or its
                            // comma-separated key list contains the method's loggerKey, e.g.
                            // key="audit,trace" with loggerKey trace. A method without loggerKey
                            // uses the empty string, reaching only keyless and "*" loggers unless
                            // a list has an empty entry.
                            var loggers = (state.Item4.Elements("logger").Where(x => x.Attribute("key") == null || (x.Attribute("key") != null && (x.Attribute("key").Value == "*" || x.Attribute("key").Value.Split(new char[] { ',' }).Contains<string>(loggerkey))))).ToList<XElement>();
                            if (loggers == null) { return; }
                            foreach (XElement el in loggers)
                            {
                                // Loggers with no type, or a type other than file or database, are
                                // passed over.
                                if (el.Attribute("type") != null)
                                {
                                    var loggerType = el.Attribute("type").Value;

                                    switch (loggerType)
                                    {
                                        case "file":
                                            // A file logger without filePath is skipped; continue
                                            // moves on to the next logger.
                                            if (el.Attribute("filePath") == null) { continue; }
                                            // The day is appended straight after the parsed path,
                                            // giving <path>yyyyMMdd_ServiceLog.txt, so filePath
                                            // must end with its own separator; each local day gets
                                            // its own file.
                                            FileInfo loggerFile = new FileInfo(string.Format("{0}{1}_ServiceLog.txt", ParseLogFilePath(el.Attribute("filePath").Value), DateTime.Now.ToString("yyyyMMdd")));
                                            StringBuilder messageResult = new StringBuilder();
                                            messageResult.AppendLine(string.Format("TENANTCODE: {0}", tenantCode));
                                            messageResult.AppendLine(string.Format("SERVICENAME: {0}", serviceName.Substring(serviceName.LastIndexOf("/") + 1)));
                                            messageResult.AppendLine(string.Format("SERVICEMETHODNAME: {0}", serviceMethod[serviceMethod.Length - 1]));
                                            messageResult.AppendLine(string.Format("SERVICECONTRACTNAME: {0}", serviceMethod[serviceMethod.Length - 2]));
                                            messageResult.AppendLine(string.Format("CLIENTIPADDRESS: {0}", remoteEndpoint != null ? remoteEndpoint.Address : string.Empty));
                                            messageResult.AppendLine(string.Format("STATE: {0}", reply.IsFault ? "Faulted" : "Closed"));
                                            // Times are written as MM/dd/yyyy then unpadded
                                            // hour:minute:second:millisecond, e.g. 9:5:3:7 for
                                            // 09:05:03.007.
                                            messageResult.AppendLine(string.Format("STARTTIME: {0}", string.Format("{0} {1}:{2}:{3}:{4}", state.Item2.ToString("MM/dd/yyyy"), state.Item2.Hour, state.Item2.Minute, state.Item2.Second, state.Item2.Millisecond)));
                                            messageResult.AppendLine(string.Format("ENDTIME: {0}", string.Format("{0} {1}:{2}:{3}:{4}", DateTime.Now.ToString("MM/dd/yyyy"), DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond)));
                                            var ts = DateTime.Now - state.Item2;
                                            messageResult.AppendLine(string.Format("DURATION: {0}", string.Format("{0}:{1}:{2}:{3}", ts.TotalHours, ts.TotalMinutes, ts.TotalSeconds, ts.TotalMilliseconds)));

                                            if (!isNotLogRequest)
                                            {
                                                messageResult.AppendLine(string.Format("REQUEST: {0}", state.Item1));
                                            }

                                            if (!isNotLogResponse)
                                            {
                                                // GetMessageBody replaces reply with a fresh
                                                // buffered copy, so WCF still sends a readable
                                                // message after it is read here.
                                                messageResult.AppendLine(string.Format("RESPONSE: {0}", GetMessageBody(ref reply)));
                                            }

                                            // The shared lock keeps concurrent replies from
                                            // opening the same daily file at once; the existence
                                            // check sits inside it so only one reply creates the
                                            // file.
                                            lock (LogFileLock)
                                            {
                                                if (!loggerFile.Exists)
                                                {
                                                    using (StreamWriter loggerStreamWriter = loggerFile.CreateText())
                                                    {
                                                        loggerStreamWriter.WriteLine(messageResult.ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    using (var loggerStreamWriter = loggerFile.AppendText())
                                                    {
                                                        loggerStreamWriter.WriteLine(messageResult.ToString());
                                                    }
                                                }
                                            }

                                            break;
                                        // Fills a tracking template obtained from CommonBLL for
                                        // the tenant; the template must already hold each named
                                        // element in its namespace, since setting Value on a
                                        // missing one throws and ends the remaining loggers for
                                        // this reply.
                                        case "database":
                                            CommonBLL commonBLL = new CommonBLL(tenantCode);
                                            XElement _tracksource = commonBLL.GetServiceTrackingSource();

                                            XNamespace cs = "http://www.ecssi.org";
                                            _tracksource.Element(cs + "TENANTCODE").Value = tenantCode;
                                            _tracksource.Element(cs + "SERVICENAME").Value = serviceName.Substring(serviceName.LastIndexOf("/") + 1);
                                            _tracksource.Element(cs + "SERVICEMETHODNAME").Value = serviceMethod[serviceMethod.Length - 1];
                                            _tracksource.Element(cs + "SERVICECONTRACTNAME").Value = serviceMethod[serviceMethod.Length - 2];

                                            _tracksource.Element(cs + "ENDPOINTCLIENTIPADDRESS").Value = remoteEndpoint != null ? remoteEndpoint.Address : string.Empty;

                                            _tracksource.Element(cs + "STATE").Value = reply.IsFault ? "Faulted" : "Closed";

                                            if (!isNotLogRequest)
                                            {
                                                _tracksource.Element(cs + "REQUEST").Value = state.Item1;
                                            }

                                            if (!isNotLogResponse)
                                            {
                                                _tracksource.Element(cs + "RESPONSE").Value = GetMessageBody(ref reply);
                                            }

                                            // Only start and end times are stored here, in the
                                            // same format as the file logger; no duration element
                                            // is filled.
                                            _tracksource.Element(cs + "STARTTIME").Value = string.Format("{0} {1}:{2}:{3}:{4}", state.Item2.ToString("MM/dd/yyyy"), state.Item2.Hour, state.Item2.Minute, state.Item2.Second, state.Item2.Millisecond);
                                            _tracksource.Element(cs + "ENDTIME").Value = string.Format("{0} {1}:{2}:{3}:{4}", DateTime.Now.ToString("MM/dd/yyyy"), DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);


                                            commonBLL.SaveServiceTrackingInfo(_tracksource);

                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // Checked again from the tenant cache, independent of whether any logger ran
                    // above.
                    if (IsPerformanceLoggingEnabled("WCF", tenantCode))
                    {
                        // Calls whose action has a segment named LogPerformanceMetrics or
                        // IsPerformanceLoggingEnabled only stop their watch and send no timing
                        // record.
                        if (serviceMethod != null && serviceMethod.Length > 0 && (serviceMethod.Contains<string>("LogPerformanceMetrics") || serviceMethod.Contains<string>("IsPerformanceLoggingEnabled")))
                        {
                            if (state != null && state.Item5 != null)
                            {
                                state.Item5.Stop();
                            }
                            return;
                        }

                        if (state != null && state.Item5 != null)
                        {
                            var watch = state.Item5;
                            watch.Stop();
                            // Elapsed ticks become a DateTime so the HH:mm:ss.fff format yields a
                            // clock-style duration, e.g. 1.5 seconds gives 00:00:01.500.
                            var ts = new DateTime(watch.Elapsed.Ticks);

                            headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader("__PerformanceLoggingGUID", string.Empty);
                            // A __PerformanceLoggingGUID header, if sent, ties this record to the
                            // caller's; otherwise a new GUID is made for this call alone.
                            string performanceLoggingGUID = headerIndex >= 0 ? OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex) : Convert.ToString(Guid.NewGuid());

                            // The metric is sent to CommonBLL.LogPerformanceMetrics as one
                            // unindented XML string under a ROOT element.
                            string commandText = new XElement("ROOT",
                                        new XElement("TenantCode", tenantCode ?? string.Empty),
                                        new XElement("ServiceName", serviceName.Substring(serviceName.LastIndexOf("/") + 1)),
                                        new XElement("ServiceMethodName", serviceMethod[serviceMethod.Length - 1] ?? string.Empty),
                                        new XElement("ClientIPAddress", (remoteEndpoint != null ? remoteEndpoint.Address : string.Empty) ?? string.Empty),
                                        new XElement("State", reply.IsFault ? "Faulted" : "Closed"),
                                        new XElement("TimeTaken", ts.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                                        new XElement("PerfLoggGUID", performanceLoggingGUID ?? string.Empty)).ToString(SaveOptions.DisableFormatting);
                            CommonBLL commonBLL = new CommonBLL(tenantCode);
                            commonBLL.LogPerformanceMetrics(commandText, "WCF");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogUtilityManager.Error(ex);
            }
        }

        /// <summary>
        /// Reads a message body as XML without losing the message: the original can be read only
        /// once, so it is buffered, the ref argument is replaced by one copy and a second copy is
        /// read. Int32.MaxValue sets no practical limit on buffer size.
        /// </summary>
        private string GetMessageBody(ref Message request)
        {
            var messageBuffer = request.CreateBufferedCopy(Int32.MaxValue);

            request = messageBuffer.CreateMessage();

            var reader = messageBuffer.CreateMessage().GetReaderAtBodyContents();
            // Some runtimes (Mono) hand the reader back before its first node.
            reader.MoveToContent();
            return reader.ReadOuterXml();
        }

        /// <summary>
        /// Builds a new Regex on each call; the pattern comes from a name attribute in the rule
        /// document and is unanchored unless it anchors itself, so it may match anywhere in the
        /// input.
        /// </summary>
        private bool IsMatchRegex(string str, string pat)
        {
            Regex reg = new Regex(pat);
            return reg.IsMatch(str);
        }

        /// <summary>
        /// Finds the first service element whose name pattern matches the service file name, then
        /// the first of its serviceMethod elements whose pattern matches the method name.
        /// </summary>
        private XElement GetMatchedServiceElement(XDocument xdoc, string serviceName, string serviceMethodName)
        {

            // Example: a base address ending /Orders.svc leaves Orders.svc, and the text tested is
            // Orders. up to and including the first dot; with no dot IndexOf gives -1, so the text
            // tested is empty.
            serviceName = serviceName.Substring(serviceName.LastIndexOf("/") + 1);
            var el = (from x in xdoc.Root.Element("services").Elements("service")
                      where IsMatchRegex(serviceName.Substring(0, serviceName.IndexOf(".") + 1), x.Attribute("name").Value)
                      select x).FirstOrDefault<XElement>();

            if (el != null)
            {
                var serviceMethodElement = (from x in el.Element("serviceMethods").Elements("serviceMethod")
                                            where IsMatchRegex(serviceMethodName, x.Attribute("name").Value)
                                            select x).FirstOrDefault<XElement>();
                // A matched service with no matching method returns null, the same as no matched
                // service, so no reply logger runs for the call.
                if (serviceMethodElement == null)
                {
                    return null;
                }

                // Copies service-level settings onto the method element when it has none; this
                // changes the cached document, so the copy happens once and stays, one thread at a
                // time.
                lock (xdoc)
                {
                    if (el.Attribute("loggerKey") != null && serviceMethodElement.Attribute("loggerKey") == null)
                    {
                        serviceMethodElement.SetAttributeValue("loggerKey", el.Attribute("loggerKey").Value);
                    }

                    if (el.Attribute("logRequest") != null && serviceMethodElement.Attribute("logRequest") == null)
                    {
                        serviceMethodElement.SetAttributeValue("logRequest", el.Attribute("logRequest").Value);
                    }

                    if (el.Attribute("logResponse") != null && serviceMethodElement.Attribute("logResponse") == null)
                    {
                        serviceMethodElement.SetAttributeValue("logResponse", el.Attribute("logResponse").Value);
                    }
                }

                return serviceMethodElement;
            }
            return null;
        }

        /// <summary>
        /// Replaces each {basedir} token with the application root from MapPath; other {...} tokens
        /// are left as they stand, and a null or empty path comes back unchanged.
        /// </summary>
        private String ParseLogFilePath(String filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                Regex reg = new Regex(@"\{.+?\}");
                var matches = reg.Matches(filePath);
                foreach (Match m in matches)
                {
                    if (m.Value == "{basedir}")
                    {
                        filePath = filePath.Replace(m.Value, HttpContext.Current.Server.MapPath("~/"));
                    }
                }
            }
            return filePath;
        }

        /// <summary>
        /// On a cache miss asks CommonBLL for the tenant's WCF flag and stores it; concurrent
        /// misses may each ask, and cache.Add keeps the first value stored. A failing CommonBLL
        /// call caches nothing and reaches the caller's catch.
        /// </summary>
        private bool IsPerformanceLoggingEnabled(string module, string appInstanceKey)
        {
            // The flag is cached for one hour per process and tenant.
            ObjectCache cache = MemoryCache.Default;
            string cacheKey = PERFORMANCE_LOGGING_CACHE_KEY + "_" + appInstanceKey;
            
            bool isPerformanceLoggingEnabled = false;
            
            if (cache.Contains(cacheKey))
            {
                isPerformanceLoggingEnabled = (bool)cache[cacheKey];
            }
            else
            {
                isPerformanceLoggingEnabled = new CommonBLL(appInstanceKey).IsPerformanceLoggingEnabled("WCF");

                var policy = new CacheItemPolicy();
                policy.AbsoluteExpiration = (DateTime.Now.AddHours(1));
                cache.Add(cacheKey, isPerformanceLoggingEnabled, policy);
            }
            
            return isPerformanceLoggingEnabled;
        }
    }
}
