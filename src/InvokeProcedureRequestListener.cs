/*
 * Turns raw init-style responses into procedure results for invokeProcedure and sendInvoke, then
 * calls the caller's listener held in the request options.
 */
namespace IBM.Fenmeto
{
    class InvokeProcedureRequestListener : WLRequestListener
    {
        public void onSuccess(WLResponse response)
        {
            WLProcedureInvocationResult invocationResult = new WLProcedureInvocationResult(response);
            // A transport-level success can still be a failed procedure; that case goes to
            // onFailure with PROCEDURE_ERROR set.
            if (invocationResult.isSuccessful())
            {
                invocationResult.getOptions().getResponseListener().onSuccess(invocationResult);

            }
            else
            {
                WLProcedureInvocationFailResponse failResponse = new WLProcedureInvocationFailResponse(response);
                failResponse.setErrorCode(WLErrorCode.PROCEDURE_ERROR);
                failResponse.getOptions().getResponseListener().onFailure(failResponse);
            }

        }

        public void onFailure(WLFailResponse response)
        {
            // Wrapping means the caller's onFailure always receives a
            // WLProcedureInvocationFailResponse, for both kinds of failure.
            WLProcedureInvocationFailResponse invokeFailResponse = new WLProcedureInvocationFailResponse(response);
            response.getOptions().getResponseListener().onFailure(invokeFailResponse);
        }
    }
}
