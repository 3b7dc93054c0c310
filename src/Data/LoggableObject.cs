/*
 * Gives each subclass an NLog logger named after its concrete runtime type, not LoggableObject.
 */
namespace VMSManagedDatabases.Data
{
    public abstract class LoggableObject
    {
        protected readonly NLog.Logger Logger;
        protected LoggableObject() => Logger = NLog.LogManager.GetLogger(this.GetType().Name);
    }
}
