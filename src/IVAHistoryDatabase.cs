/*
 * VA history database API; GetRecords takes a cookie that CancelGetRecordsRequest can later pass
 * to cancel that request, and reports whether a limit was exceeded.
 */
using System.Collections.Generic;

namespace VMSManagedDatabases
{
    public interface IVAHistoryDatabase
    {
        void InsertRecords(List<VAHistoryRecord> records);
        List<VAHistoryRecord> GetRecords(int cookie, VAHistoryQueryFilter filter, out bool isLimitExceeded);
        bool CancelGetRecordsRequest(int cookie);
        VAStoredChannelsResponse GetStoredChannels();
        void SetConfiguration(DatabaseConfiguration config);
        void Terminate();
        string TestConfiguration(string data);
    }
}
