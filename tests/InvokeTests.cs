/*
 * Tests procedure invocation against the Calculator and Echo adapters: results with their
 * invocation context, compressed answers, procedure errors, request and global headers, activity
 * logging and argument checks. The invoke helper builds the invocation data, optionally asks for
 * compression, and blocks on a Listener until the answer comes.
 */
using System;
using System.Collections.Generic;
using IBM.Fenmeto;
using Newtonsoft.Json.Linq;
using StubServer;
using Xunit;

namespace Security.Tests
{
    public class InvokeTests
    {
        /// <summary>
        /// Blocks until the answer arrives, or throws when Listener.Wait's 15 seconds pass without
        /// one.
        /// </summary>
        private static WLResponse invoke(string adapter, string procedure, object[] parameters, WLRequestOptions options = null, bool compress = false)
        {
            var data = new WLProcedureInvocationData(adapter, procedure, compress);
            data.setParameters(parameters);
            var listener = new Listener();
            WLClient.getInstance().invokeProcedure(data, listener, options);
            return listener.Wait();
        }

        [Fact]
        public void InvokeGivesTheProcedureResultAndContext()
        {
            TestServer.Reset();
            Listener.Connect();
            var options = new WLRequestOptions();
            // The context set here must come back unchanged with the result.
            options.setInvocationContext("sum of three");

            var result = Assert.IsType<WLProcedureInvocationResult>(invoke("Calculator", "add", new object[] { 1, 2, 3.5 }, options));

            Assert.True(result.isSuccessful());
            // 1 + 2 + 3.5 = 6.5: the ints and the double are all added.
            Assert.Equal(6.5, (double)result.getResult()["result"]);
            Assert.Equal("sum of three", result.getInvocationContext());
        }

        [Fact]
        public void CompressedAnswerIsReadAsJson()
        {
            TestServer.Reset();
            Listener.Connect();

            // The answer is compressed on request yet must still read as JSON: 40 + 2 = 42.
            var result = Assert.IsType<WLProcedureInvocationResult>(invoke("Calculator", "add", new object[] { 40, 2 }, compress: true));

            Assert.Equal(42, (double)result.getResult()["result"]);
        }

        [Fact]
        public void UnsuccessfulProcedureAndServerErrorReachOnFailure()
        {
            TestServer.Reset();
            Listener.Connect();

            // A procedure that runs but reports failure comes back as PROCEDURE_ERROR with its
            // list of errors.
            var unsuccessful = Assert.IsType<WLProcedureInvocationFailResponse>(invoke("Calculator", "divide", new object[] { 1, 0 }));
            Assert.Equal("PROCEDURE_ERROR", unsuccessful.getErrorCode().toString());
            Assert.Equal(new List<string> { "Division by zero" }, unsuccessful.getProcedureInvocationErrors());

            // An unknown procedure gives the same code, with a message naming the procedure and
            // the adapter.
            var unknown = Assert.IsType<WLProcedureInvocationFailResponse>(invoke("Calculator", "modulo", new object[] { 1, 2 }));
            Assert.Equal("PROCEDURE_ERROR", unknown.getErrorCode().toString());
            Assert.Equal("No procedure modulo in adapter Calculator", unknown.getErrorMsg());
        }

        [Fact]
        public void OptionAndGlobalHeadersReachTheServer()
        {
            TestServer.Reset();
            Listener.Connect();
            WLClient client = WLClient.getInstance();
            client.addGlobalHeader("X-Global", "everywhere");
            var options = new WLRequestOptions();
            options.addHeader("X-Request", "once");

            // The Echo adapter sends back the headers it received.
            JObject headers = (JObject)((WLProcedureInvocationResult)invoke("Echo", "headers", null, options)).getResult()["headers"];
            Assert.Equal("everywhere", (string)headers["X-Global"]);
            Assert.Equal("once", (string)headers["X-Request"]);
            // getGlobalHeaders returns JSON text, hence the match on the quoted pair.
            Assert.Contains("\"X-Global\": \"everywhere\"", client.getGlobalHeaders());

            client.removeGlobalHeader("X-Global");
            // Without options the request header is absent as well: it applied only to the call it
            // was added to.
            headers = (JObject)((WLProcedureInvocationResult)invoke("Echo", "headers", null)).getResult()["headers"];
            Assert.Null(headers["X-Global"]);
            Assert.Null(headers["X-Request"]);
        }

        [Fact]
        public void LogActivityReachesTheServer()
        {
            Server server = TestServer.Reset();
            Listener.Connect();
            string activity = "opened-" + Guid.NewGuid();

            WLClient.getInstance().logActivity(activity);

            // logActivity takes no listener, so the test polls the server's log for its unique
            // activity name.
            Assert.True(Wait.Until(() => server.Activities.Contains(activity)));
        }

        [Fact]
        public void MissingListenerOrActivityThrows()
        {
            WLClient client = WLClient.getInstance();
            // These argument checks throw before any request is sent, so no connect is needed.
            var noListener = Assert.Throws<FenmetoException>(() => client.invokeProcedure(new WLProcedureInvocationData("Calculator", "add"), null, null));
            Assert.Equal("Cannot invoke a procedure without a response listener.", noListener.Message);
            var noActivity = Assert.Throws<FenmetoException>(() => client.logActivity(null));
            Assert.Equal("The activity type to log must not be null.", noActivity.Message);
        }
    }
}
