/*
 * Wraps intercepted method calls with Castle DynamicProxy and turns certain exceptions into HTTP
 * error responses for Web API. Argument exceptions become 400 responses and ViewableException
 * becomes a 500 response, each with a JSON body holding the exception message. A DbUpdateException
 * becomes a 500 only when its lowercased text contains a key in KeyCheckers. Every caught
 * exception is logged as fatal, and anything not translated is rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using Castle.Core.Logging;
using Castle.DynamicProxy;
using Framework.Core.ApplicationException;
using Framework.Core.ExceptionHandling;
using Newtonsoft.Json;

namespace Framework.Decorator
{
    public class ExceptionTranslatorInterceptor : IInterceptor
    {
        #region MEMBERS

        private readonly IExceptionTranslator _Translator;
        /// <summary>
        /// Maps a substring of a database error to the response body sent for it. Keys must be
        /// lowercase because they are matched against lowercased exception text.
        /// </summary>
        private static readonly Dictionary<string, string> KeyCheckers = new Dictionary<string, string>
        {
        };

        public ILogger Logger { get; set; }

        #endregion MEMBERS

        #region CONSTRUCTORS

        public ExceptionTranslatorInterceptor(IExceptionTranslator translator)
        {
            _Translator = translator;
            // Defaults to a no-op logger so the Fatal calls in Intercept work when no logger is
            // assigned.
            this.Logger = NullLogger.Instance;
        }

        #endregion CONSTRUCTORS

        #region METHODS

        public void Intercept(IInvocation invocation)
        {
            try
            {
                // Runs the target method; any exception it throws reaches the catch blocks below.
                invocation.Proceed();
            }
            catch (ArgumentOutOfRangeException exception)
            {
                Logger.Fatal(exception.Message);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new Response(exception.Message)),
                                                    Encoding.UTF8,
                                                    "application/json"),
                    ReasonPhrase = "Translate"
                });
            }
            catch (ArgumentException exception)
            {
                Logger.Fatal(exception.Message);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new Response(exception.Message)),
                                                    Encoding.UTF8,
                                                    "application/json"),
                    ReasonPhrase = "Translate"
                });
            }
            catch (ViewableException exception)
            {
                // Only the error code is logged, but the client gets the exception's message.
                Logger.Fatal(exception.ErrorCode.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new Response(exception.Message)),
                                                    Encoding.UTF8,
                                                    "application/json"),
                    ReasonPhrase = "Translate"
                });
            }
            catch (DbUpdateException e)
            {
                Logger.Fatal(e.ToString());
                var errorText = e.ToString().ToLower();
                // The first matching key wins. Dictionary enumeration order is not guaranteed, so
                // overlapping keys give no reliable precedence.
                foreach (var checker in KeyCheckers)
                {
                    if (errorText.Contains(checker.Key))
                    {
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        {
                            Content = new StringContent(checker.Value,
                                                    Encoding.UTF8,
                                                    "application/json"),
                            ReasonPhrase = "Translate"
                        });
                    }
                }

                // No key matched, so the original exception is rethrown with its stack trace
                // intact.
                throw;
            }
            catch (Exception e)
            {
                Logger.Fatal(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Json.NET serializes this as an object with a single Message property, for example
        /// {"Message":"value cannot be null"}.
        /// </summary>
        private class Response
        {
            public Response(string message)
            {
                Message = message;
            }

            public string Message { get; set; }
        }

        #endregion METHODS
    }
}
