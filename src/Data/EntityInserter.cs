/*
 * Inserter whose entity mapping for T is built once per closed generic type, held in a static
 * field, and shared by every instance.
 */
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public abstract class EntityInserter<T> : Inserter<T>
    {
        private static readonly EntityMapping Em = EntityMappingHelpers.GetEntityMapping(typeof(T));

        protected override EntityMapping GetEntityMapping()
        {
            return Em;
        }
    }
}
