using System;
using System.Linq;
using System.Threading;
using IBM.Fenmeto;

namespace Example
{
    /// <summary>Prints what a call's listener heard, and lets the program wait for it.</summary>
    class Printer : WLResponseListener, WLRequestListener
    {
        private readonly string call;
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();

        public Printer(string call)
        {
            this.call = call;
        }

        public void onSuccess(WLResponse response)
        {
            Console.WriteLine(call + " onSuccess: " + response.getResponseText());
            done.Set();
        }

        public void onFailure(WLFailResponse response)
        {
            Console.WriteLine(call + " onFailure: " + response.getErrorCode().toString() + " " + response.getErrorMsg());
            done.Set();
        }

        public void Wait()
        {
            if (!done.Wait(TimeSpan.FromSeconds(30))) Console.WriteLine(call + ": no answer");
        }
    }

    static class Program
    {
        /// <summary>Connects, adds the numbers given on the command line, logs an activity and reads a protected resource.</summary>
        static void Main(string[] args)
        {
            WLClient client = WLClient.getInstance();

            var connect = new Printer("connect");
            client.connect(connect);
            connect.Wait();

            var data = new WLProcedureInvocationData("Calculator", "add");
            data.setParameters(args.Select(arg => (object)double.Parse(arg)).ToArray());
            var invoke = new Printer("invokeProcedure Calculator/add");
            client.invokeProcedure(data, invoke, null);
            invoke.Wait();

            client.logActivity("example-run");
            Console.WriteLine("logActivity example-run: sent");

            var resource = new Printer("WLResourceRequest GET /adapters/accounts/balance");
            new WLResourceRequest("/adapters/accounts/balance", WLResourceRequest.GET).send(resource);
            resource.Wait();
        }
    }
}
