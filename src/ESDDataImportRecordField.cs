namespace PartsDBWebservice
{
    /// <summary>
    /// A field that an import may update: its name (also its column), the value bound when a
    /// record leaves it null, and its kind.
    /// </summary>
    public class ESDDataImportRecordField
    {
        public const int FIELD_TYPE_STRING = 1;
        public const int FIELD_TYPE_ID = 2;
        public const int FIELD_TYPE_DATETIME = 3;
        public const int FIELD_TYPE_BOOLEAN = 5;

        public string fieldName;
        public string defaultValue;
        public int dataType;
    }
}
