/*
 * Supplies the concrete result classes: a ResultQuery holds Result records and paging values, and
 * each Result holds ResultItem column and value pairs, all as plain get-set property bags. Unlike
 * Condition and Filter, none of them is marked Serializable and no array is pre-initialized, so
 * Items and Results stay null until assigned.
 */
using Microsoft.Xrm.Sdk;

namespace CRMLib
{
    public class Result : IResult
    {
        private IResultItem[] items;

        #region IResult Members

        public IResultItem[] Items
        {
            get
            {
                return items;
            }
            set
            {
                items = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// One column of a record and its value as text.
    /// </summary>
    public class ResultItem : IResultItem
    {
        private string columnName;
        private string value;

        #region IResultItem Members

        public string ColumnName
        {
            get { return columnName; }
            set { columnName = value; }
        }

        public string Value
        {
            get { return this.value; }
            // The this prefix is needed because the field shares its name with the setter's
            // implicit value parameter; without it the setter would assign the parameter to itself
            // and the field would stay null.
            set { this.value = value; }
        }

        #endregion
    }

    public class ResultQuery : IResultQuery
    {

        #region IResultQuery Members

        private bool moreRecords;

        public bool MoreRecords
        {
            get { return moreRecords; }
            set { moreRecords = value; }
        }

        private int pageId;

        public int PageId
        {
            get { return pageId; }
            set { pageId = value; }
        }

        private int pageAmount;

        public int PageAmount
        {
            get { return pageAmount; }
            set { pageAmount = value; }
        }

        private string pagingCookie;

        public string PagingCookie
        {
            get { return pagingCookie; }
            set { pagingCookie = value; }
        }

        private IResult[] results;

        public IResult[] Results
        {
            get { return results; }
            set { results = value; }
        }

        #endregion
    }
}
