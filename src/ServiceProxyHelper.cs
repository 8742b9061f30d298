/*
 * Shuts down WCF communication objects without leaving them open or faulted: a clean Close when
 * possible, Abort otherwise; DynamicProxy.Dispose uses it on its channel factory.
 */
namespace PELTANIX.Service.Extensions
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Extension helper class for WCF ServiceProxy closing and disposing
    /// </summary>
    public static class ServiceProxyHelper
    {
        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="communicationObject">The communication object.</param>
        internal static void CloseConnection(this ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
                return;
            try
            {
                // Only an Opened object can close gracefully; any other state is aborted instead.
                if (communicationObject.State == CommunicationState.Opened)
                {
                    //Good state close it
                    communicationObject.Close();
                }
                else
                {
                    communicationObject.Abort();
                }
            }
            catch (CommunicationException)
            {
                //Not good close it
                try
                {
                    communicationObject.Abort();
                }
                catch
                {
                    /*do nothing*/
                }
            }
            catch (TimeoutException)
            {
                //Not good close it
                try
                {
                    communicationObject.Abort();
                }
                catch { }
            }
            catch (Exception)
            {
                try
                {
                    communicationObject.Abort();
                }
                catch { }

                // After aborting, unexpected errors are rethrown with their stack intact; failures
                // in Abort itself are ignored in every branch.
                throw;
            }
        }

        /// <summary>
        /// Accepts any proxy type; one that is not an ICommunicationObject is not closed, but the
        /// reference is still reset to its default.
        /// </summary>
        public static void CloseAndDisposeClientProxy<T>(ref T clientProxy)
        {
            if (clientProxy != null)
            {
                CloseConnection(clientProxy as ICommunicationObject);
                clientProxy = default(T);
            }
        }
    }
}
