/*
 * Receives connect notices and disconnect notices carrying an error code and text.
 */
namespace VMSManagedDatabases
{
    public interface IDatabaseEventHandler
    {
        void OnConnected();
        void OnDisconnected(int error, string errorText);
    }
}
