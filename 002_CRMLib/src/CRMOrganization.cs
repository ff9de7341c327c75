/*
 * Keeps four string values for an organisation with no checks. Program prints Name, LogicalName
 * and Uri of each one returned, then passes LogicalName, Uri and InstallMode of the first to
 * Connect, so those three must be filled for a connection.
 */
namespace CRMLib
{
    /// <summary>
    /// One organisation found by discovery.
    /// </summary>
    public class CRMOrganization : ICRMOrganization
    {
        private string logicalName;
        private string name;
        private string uri;
        private string installMode;

        #region ICRMOrganization Members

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

        public string Uri
        {
            get { return uri; }
            set { uri = value; }
        }

        public string InstallMode
        {
            get { return installMode; }
            set { installMode = value; }
        }

        #endregion
    }
}
