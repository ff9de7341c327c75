/*
 * Holds one filter condition as four strings: the column's logical name, the operator in internal
 * and display form, and the value to compare. It is exposed to COM through ICondition so that
 * conditions can fill IFilter.Conditions.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace CRMLib
{
    [Serializable]
    public class Condition : ICondition
    {
        private string columnLogicalName;
        private string internalOperator;
        private string displayOperator;
        private string columnValue;

        /// <summary>
        /// All fields start null, and callers set each property after construction.
        /// </summary>
        public Condition()
        {

        }

        #region ICondition Members

        public string ColumnLogicalName
        {
            get { return columnLogicalName; }
            set { columnLogicalName = value; }
        }

        public string InternalOperator
        {
            get { return internalOperator; }
            set { internalOperator = value; }
        }

        public string DisplayOperator
        {
            get { return displayOperator; }
            set { displayOperator = value; }
        }

        public string ColumnValue
        {
            get { return columnValue; }
            set { columnValue = value; }
        }

        #endregion
    }
}
