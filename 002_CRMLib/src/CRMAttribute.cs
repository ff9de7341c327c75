/*
 * Carries one attribute's description as four plain settable values with no checks: two names, the
 * name held in AttributeOf, and a datatype. DataType stays null until set, and Program reads
 * DataType.OrgName from attributes without a null check.
 */
namespace CRMLib
{
    public class CRMAttribute : ICRMAttribute
    {
        private string logicalName;
        private string name;
        private string attributeOf;
        private IDatatype dataType;

        #region ICRMAttribute Members

        public string LogicalName
        {
            get { return logicalName; }
            set { logicalName = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string AttributeOf
        {
            get { return attributeOf; }
            set { attributeOf = value; }
        }

        public IDatatype DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }

        #endregion
    }
}
