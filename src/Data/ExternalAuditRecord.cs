/*
 * Maps between the public AuditRecord and an AUDITLOG row. The Table, Key and DatabaseGenerated
 * attributes name the table and mark Id as a database-generated key. FromAuditRecord puts the
 * caller's Id into RefId and leaves Id to the database, and ToAuditRecord puts RefId back, so
 * AuditDatabase callers get back the ids they inserted.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// An AUDITLOG row: the fields of <see cref="AuditRecord"/>, the row's own Id and the caller's record Id as RefId
    /// </summary>
    [Table("AUDITLOG")]
    public class ExternalAuditRecord
    {
        /// <summary>
        /// Identity column: the database assigns the value on insert, so FromAuditRecord leaves it
        /// at 0.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }
        /// <summary>
        /// The caller's record Id, which round-trips through FromAuditRecord and ToAuditRecord
        /// while Id belongs to the table.
        /// </summary>
        public long RefId { get; set; }
        public int Class { get; set; }
        public int ConnectionId { get; set; }
        public int ConnectionType { get; set; }
        public double Date1 { get; set; }
        public double Date2 { get; set; }
        public double Date3 { get; set; }
        public int Event { get; set; }
        public int Number1 { get; set; }
        public int Number2 { get; set; }
        public int Number3 { get; set; }
        public string RemoteAddress { get; set; }
        public int ResourceId1 { get; set; }
        public int ResourceId2 { get; set; }
        public string ResourceTitle1 { get; set; }
        public string ResourceTitle2 { get; set; }
        public int Result { get; set; }
        public int ServerId { get; set; }
        public int Severity { get; set; }
        public int Subclass { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public double Time { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Copies each field one to one; a field added to AuditRecord must be added here and in
        /// ToAuditRecord, or it is lost on the round trip.
        /// </summary>
        public static ExternalAuditRecord FromAuditRecord(AuditRecord record)
        {
            return new ExternalAuditRecord
            {
                RefId = record.Id,
                Class = record.Class,
                ConnectionId = record.ConnectionId,
                ConnectionType = record.ConnectionType,
                Date1 = record.Date1,
                Date2 = record.Date2,
                Date3 = record.Date3,
                Event = record.Event,
                Number1 = record.Number1,
                Number2 = record.Number2,
                Number3 = record.Number3,
                RemoteAddress = record.RemoteAddress,
                ResourceId1 = record.ResourceId1,
                ResourceId2 = record.ResourceId2,
                ResourceTitle1 = record.ResourceTitle1,
                ResourceTitle2 = record.ResourceTitle2,
                Result = record.Result,
                ServerId = record.ServerId,
                Severity = record.Severity,
                Subclass = record.Subclass,
                Text1 = record.Text1,
                Text2 = record.Text2,
                Text3 = record.Text3,
                Time = record.Time,
                UserId = record.UserId,
                UserName = record.UserName
            };
        }

        /// <summary>
        /// Inverse of FromAuditRecord: RefId becomes the record's Id and the row's own Id is
        /// dropped.
        /// </summary>
        public AuditRecord ToAuditRecord()
        {
            return new AuditRecord
            {
                Id = RefId,
                Class = Class,
                ConnectionId = ConnectionId,
                ConnectionType = ConnectionType,
                Date1 = Date1,
                Date2 = Date2,
                Date3 = Date3,
                Event = Event,
                Number1 = Number1,
                Number2 = Number2,
                Number3 = Number3,
                RemoteAddress = RemoteAddress,
                ResourceId1 = ResourceId1,
                ResourceId2 = ResourceId2,
                ResourceTitle1 = ResourceTitle1,
                ResourceTitle2 = ResourceTitle2,
                Result = Result,
                ServerId = ServerId,
                Severity = Severity,
                Subclass = Subclass,
                Text1 = Text1,
                Text2 = Text2,
                Text3 = Text3,
                Time = Time,
                UserId = UserId,
                UserName = UserName
            };
        }
    }
}
