/*
 * Callback pair: a WLResponse on success or a WLFailResponse on failure.
 */
namespace IBM.Fenmeto
{
    public interface WLRequestListener
    {
        void onSuccess(WLResponse response);

        void onFailure(WLFailResponse response);
    }
}
