/*
 * Defines the type-name strings a field can declare; SqlDatabase.GetParameter switches on these
 * constants to pick a SqlDbType and throws DatabaseException for a name it has no case for.
 */
namespace ALBELOR.Data2 {
    ///<summary>ALBELOR persistence types</summary>
    public class FieldType {
        public const string Int = "int";
        public const string Money = "money";
        public const string Decimal = "decimal";
        public const string Float = "float";
        public const string Double = "double";
        public const string Text = "text";
        public const string String = "string";
        public const string DateTime = "datetime";
        public const string Bool = "bool";
        public const string Byte = "byte";
        public const string Short = "short";
        public const string Bytes = "bytes";
        public const string List = "list";
        public const string Object = "object";
        /// <summary>
        /// Id and Auto both map to an Int parameter in SqlDatabase.
        /// </summary>
        public const string Id = "id";
        public const string Auto = "auto";
        public const string ABool = "abool";
        public const string OBool = "obool";
        public const string Guid = "guid";
    }
}
