/*
 * Mirrors WLRequestListener's signatures, but neither interface extends the other, so
 * implementations aren't interchangeable.
 */
namespace IBM.Fenmeto
{
    public interface WLResponseListener
    {
        void onSuccess(WLResponse response);

        void onFailure(WLFailResponse response);
    }
}
