/*
 * Tests that Prepare cuts a history record's text fields, including asset tags, to their limits
 * and keeps unset fields null, using one oversized record and one empty record.
 */
using Xunit;

namespace VMSManagedDatabases.Tests
{
    public class VAHistoryRecordTests
    {
        [Fact]
        public void Prepare_TruncatesTextToTheDataSizesAndLeavesNullsNull()
        {
            // The lengths 257 and 4001 are one character over the checked limits of 256 and 4000,
            // so exactly one extra character must be removed.
            var record = new VAHistoryRecord
            {
                Value = new string('v', 300),
                NormValue = new string('n', 257),
                ChannelTitle = new string('c', 256),
                Attributes = new string('a', 4001),
                Assets = { new VAHistoryAsset { Tag = new string('t', 300) }, new VAHistoryAsset() }
            };
            var empty = new VAHistoryRecord();

            record.Prepare();
            empty.Prepare();

            Assert.Equal(new string('v', 256), record.Value);
            Assert.Equal(256, record.NormValue.Length);
            Assert.Equal(256, record.ChannelTitle.Length);
            Assert.Equal(4000, record.Attributes.Length);
            Assert.Equal(256, record.Assets[0].Tag.Length);
            // The second asset has no tag, so the test checks that a null tag inside the list
            // stays null.
            Assert.Null(record.Assets[1].Tag);
            Assert.Null(empty.Value);
            Assert.Null(empty.NormValue);
            Assert.Null(empty.ChannelTitle);
            Assert.Null(empty.Attributes);
        }
    }
}
