/*
 * Result of GetStoredChannels: one entry per channel Guid with its record types OR-combined, plus
 * the database's InstanceUid parsed as a Guid.
 */
using System;
using System.Collections.Generic;

namespace VMSManagedDatabases {
    public class VAStoredChannelInfo {
        public Guid ChannelGuid;
        public VAHistoryRecordType RecordTypes;
    }

    /// <summary>
    /// Response listing stored channels and the instance they belong to
    /// </summary>
    public class VAStoredChannelsResponse {
        public List<VAStoredChannelInfo> ChannelInfos;
        public Guid InstanceUid;
    }
}
