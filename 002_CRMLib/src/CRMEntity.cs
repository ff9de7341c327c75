/*
 * Holds an entity's name and logical name, set by the constructor and still changeable through the
 * properties.
 */
namespace CRMLib
{
    public class CRMEntity : ICRMEntity
    {
        private string logicalName;
        private string name;

        /// <summary>
        /// Name comes first, so new CRMEntity("Account", "account") gets LogicalName "account".
        /// </summary>
        public CRMEntity(string name, string logicalName)
        {
            this.name = name;
            this.logicalName = logicalName;
        }

        #region ICRMEntity Members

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

        #endregion
    }
}
