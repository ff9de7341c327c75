/*
 * Holds a filter as a display type, an internal type and an array of conditions, implementing
 * IFilter for COM clients.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace CRMLib
{
    [Serializable]
    public class Filter : IFilter
    {
        string type;
        string internalType;
        ICondition[] conditions;

        public Filter()
        {
            // Starts empty, so a new filter reads as zero conditions rather than null; the setter
            // below still accepts null or any other array.
            conditions = new ICondition[0];
        }

        #region IFilter Members

        public string DisplayType
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public string InternalType
        {
            get
            {
                return internalType;
            }
            set
            {
                internalType = value;
            }
        }

        public ICondition[] Conditions
        {
            get
            {
                return conditions;
            }
            set
            {
                conditions = value;
            }
        }

        #endregion
    }
}
