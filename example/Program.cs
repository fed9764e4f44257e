/*
 * Runs each command-line argument through a Castle interface proxy that wraps Greeter with
 * ExceptionTranslatorInterceptor, and prints either the greeting or the status code, reason phrase
 * and body of any HttpResponseException that comes out of the call.
 */
using System;
using System.Web.Http;
using Castle.Core.Logging;
using Castle.DynamicProxy;
using Framework.Core.ApplicationException;
using Framework.Decorator;

namespace Example
{
    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // A null or empty name throws an ArgumentException, which the tests show becoming
                // a 400 reply.
                throw new ArgumentException("A name is needed.");
            }
            if (name == "admin")
            {
                throw new ViewableException(42, "The name admin is reserved.");
            }
            return "Hello, " + name;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The translator argument is null because the interceptor only keeps it.
            var interceptor = new ExceptionTranslatorInterceptor(null) { Logger = new ConsoleLogger() };
            // Only calls made through this proxy are intercepted; calling Greeter directly would
            // let the raw exceptions escape.
            var greeter = new ProxyGenerator().CreateInterfaceProxyWithTarget<IGreeter>(new Greeter(), interceptor);
            foreach (var name in args)
            {
                try
                {
                    Console.WriteLine(greeter.Greet(name));
                }
                catch (HttpResponseException exception)
                {
                    var reply = exception.Response;
                    // Following the tests, the argument admin would print 500, Translate and
                    // {"Message":"The name admin is reserved."}.
                    Console.WriteLine("{0} {1} {2}", (int)reply.StatusCode, reply.ReasonPhrase,
                                      reply.Content.ReadAsStringAsync().Result);
                }
            }
        }
    }
}
