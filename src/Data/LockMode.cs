/*
 * Lock modes passed to IDbFactory.AcquireLock, including an upgradable read.
 */
namespace VMSManagedDatabases.Data
{
    public enum LockMode
    {
        Read,
        Write,
        UpgradableRead
    }
}
