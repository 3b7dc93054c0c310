/*
 * Contract for clearing a database and creating one through a factory.
 */
namespace VMSManagedDatabases.Data
{
    public interface IDatabaseInitializer
    {
        void Clear();
        void Create(IDbFactory df);
    }
}
