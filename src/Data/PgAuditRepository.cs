namespace VMSManagedDatabases.Data
{
    public class PgAuditRepository : AuditRepository
    {
        /// <summary>
        /// PostgreSQL has no DELETE ... ORDER BY ... LIMIT: the rows to delete are chosen by a sub-query
        /// </summary>
        protected override string GetDeleteSql(string from, string where = null, string orderBy = null, string limit = null, string what = null)
        {
            return $"DELETE FROM {from} WHERE {what} IN (SELECT {what} FROM {from} {where} {orderBy} {limit})";
        }
    }
}
