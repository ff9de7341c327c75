/*
 * Describes an attribute's type as precision, scale and length numbers plus a type name in
 * OrgName. The ints start at zero, so an unset Length reads 0, as the tests expect for an integer
 * attribute.
 */
namespace CRMLib
{
    public class Datatype : IDatatype
    {
        private int precision;
        private int scale;
        private int length;
        private string orgName;

        #region IDatatype Members

        public int Precision
        {
            get { return precision; }
            set { precision = value; }
        }

        public int Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public string OrgName
        {
            get { return orgName; }
            set { orgName = value; }
        }

        #endregion
    }
}
