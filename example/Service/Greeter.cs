/*
 * A service contract with two operations that each build a sentence from the given name, which
 * Greeter fills in by formatting; for example, Greet("Ada") returns "Hello, Ada!".
 */
namespace Example.Service
{
    using System.ServiceModel;

    [ServiceContract]
    public interface IGreeter
    {
        [OperationContract]
        string Greet(string name);

        // ServiceLogger.xml leaves this operation's response out of the log.
        [OperationContract]
        string Farewell(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            return string.Format("Hello, {0}!", name);
        }

        public string Farewell(string name)
        {
            return string.Format("Goodbye, {0}.", name);
        }
    }
}
