/*
 * One callback delivering message properties and payload as two strings.
 */
namespace IBM.Fenmeto
{
    public interface WLNotificationListener
    {
        void onMessage(string properties, string payload);
    }
}
