/*
 * Declares one parameterless callback, onReadyToSubscribe, that passes no data.
 */
namespace IBM.Fenmeto
{
    public interface WLOnReadyToSubscribeListener
    {
        void onReadyToSubscribe();
    }
}
