/*
 * Carries one named field with both a numeric and a text value. FieldNames groups three untyped
 * members named after identifiers.
 */
namespace VMSManagedDatabases
{
    public class DbValueRecord
    {
        public string Field { get; set; }
        public long NumericValue { get; set; }
        public string TextValue { get; set; }

        /// <summary>
        /// A null TextValue or Field prints as empty parentheses.
        /// </summary>
        public override string ToString()
        {
            return $"Field({Field}), NumericValue({NumericValue}), TextValue({TextValue})";
        }

        public class FieldNames
        {
            public object InstanceUid;
            public object SystemId;
            public object MaintenanceId;
        }
    }
}
