/*
 * Empty abstract base that gives repositories the logger from LoggableObject.
 */
namespace VMSManagedDatabases.Data
{
    public abstract class RepositoryShared : LoggableObject
    {

    }
}
