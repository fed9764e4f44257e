/*
 * Tests ExceptionTranslatorInterceptor through a Castle proxy over Work, whose Run only invokes
 * the delegate it is given, so each test decides what the intercepted call returns or throws. Each
 * instance builds its own proxy with a Debug-level StreamLogger writing into a memory stream.
 * Logged decodes that stream so the assertions can check what was written. The cases cover a
 * successful call, argument errors becoming 400, ViewableException becoming 500 with only its code
 * logged, other failures rethrown unchanged, and a proxy with no logger.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Http;
using Castle.Core.Logging;
using Castle.DynamicProxy;
using Framework.Core.ApplicationException;
using Framework.Decorator;
using Xunit;

namespace Framework.Tests
{
    public interface IWork
    {
        string Run(Func<string> body);
    }

    public class Work : IWork
    {
        public string Run(Func<string> body)
        {
            return body();
        }
    }

    public class ExceptionTranslatorInterceptorTests
    {
        #region MEMBERS

        /// <summary>
        /// xUnit constructs the class once per test, so each test starts with an empty log.
        /// </summary>
        private readonly MemoryStream _Log = new MemoryStream();
        private readonly IWork _Proxy;

        #endregion MEMBERS

        #region CONSTRUCTORS

        public ExceptionTranslatorInterceptorTests()
        {
            var interceptor = new ExceptionTranslatorInterceptor(null)
            {
                Logger = new StreamLogger("test", _Log) { Level = LoggerLevel.Debug }
            };
            _Proxy = new ProxyGenerator().CreateInterfaceProxyWithTarget<IWork>(new Work(), interceptor);
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// ToArray returns every byte written so far, whatever the stream position.
        /// </summary>
        private string Logged => Encoding.UTF8.GetString(_Log.ToArray());

        private HttpResponseException Reply(Exception failure)
        {
            // Assert.Throws passes only for exactly HttpResponseException, not for a derived type.
            return Assert.Throws<HttpResponseException>(() => _Proxy.Run(() => throw failure));
        }

        [Fact]
        public void SuccessfulCallReturnsItsResult()
        {
            Assert.Equal("done", _Proxy.Run(() => "done"));
            // A successful call writes nothing to the log.
            Assert.Equal("", Logged);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ArgumentErrorBecomesBadRequest(bool outOfRange)
        {
            // ArgumentOutOfRangeException derives from ArgumentException, so both cases should map
            // to 400. The null parameter name keeps the message to exactly bad "x".
            var reply = Reply(outOfRange ? new ArgumentOutOfRangeException(null, "bad \"x\"") : new ArgumentException("bad \"x\""))
                .Response;

            Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            Assert.Equal("Translate", reply.ReasonPhrase);
            Assert.Equal("application/json; charset=utf-8", reply.Content.Headers.ContentType.ToString());
            // Inside the JSON body the quotes in the message are escaped, giving {"Message":"bad
            // \"x\""}.
            Assert.Equal("{\"Message\":\"bad \\\"x\\\"\"}", reply.Content.ReadAsStringAsync().Result);
            // The log holds the raw, unescaped message.
            Assert.Contains("bad \"x\"", Logged);
        }

        [Fact]
        public void ViewableErrorBecomesServerErrorAndLogsOnlyItsCode()
        {
            var reply = Reply(new ViewableException(4711, "shown")).Response;

            Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
            Assert.Equal("Translate", reply.ReasonPhrase);
            Assert.Equal("{\"Message\":\"shown\"}", reply.Content.ReadAsStringAsync().Result);
            Assert.Contains("4711", Logged);
            // The message reaches the caller but is kept out of the log, while code 4711 is
            // written to it.
            Assert.DoesNotContain("shown", Logged);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OtherErrorsAreLoggedInFullAndRethrown(bool updateError)
        {
            var failure = updateError ? new DbUpdateException("update failed") : new Exception("other failure");

            // Assert.Same then confirms the very same object is rethrown, not a wrapper or copy.
            var thrown = Assert.Throws(failure.GetType(), () => _Proxy.Run(() => throw failure));

            Assert.Same(failure, thrown);
            // For the plain case the log must contain System.Exception: other failure.
            Assert.Contains(failure.GetType().FullName + ": " + failure.Message, Logged);
        }

        [Fact]
        public void WithoutLoggerFailuresStillPass()
        {
            // No Logger is assigned here, so translation must still work when no logger is set.
            var proxy = new ProxyGenerator().CreateInterfaceProxyWithTarget<IWork>(new Work(), new ExceptionTranslatorInterceptor(null));

            Assert.Equal(HttpStatusCode.BadRequest,
                         Assert.Throws<HttpResponseException>(() => proxy.Run(() => throw new ArgumentException())).Response.StatusCode);
        }

        #endregion METHODS
    }
}
