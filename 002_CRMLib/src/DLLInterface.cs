/*
 * Declares the COM-visible contract of the library: data interfaces for organizations, entities,
 * attributes with their data type, filters built from conditions and paged query results, plus
 * ICRMService, whose methods exchange them. Each interface carries a fixed Guid so COM clients
 * bind to a stable interface ID. Results nest in three levels: IResultQuery holds IResult records,
 * and each record holds IResultItem column and value pairs.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xrm.Sdk;

namespace CRMLib
{
    #region DataTypes

    [Guid("998AA8BE-66CF-4FB0-ABA7-CDA33ABFDBCD")]
    [ComVisible(true)]
    public interface ICRMAttribute
    {
        string LogicalName { get;set; }
        string Name { get; set; }
        string AttributeOf { get; set; }
        /// <summary>
        /// Type details such as precision, scale and length sit in a separate IDatatype object
        /// rather than as flat properties of the attribute.
        /// </summary>
        IDatatype DataType { get;set; }
    }

    [Guid("8E2DAB21-EA11-48DF-BA5B-5FC39343C045")]
    [ComVisible(true)]
    public interface ICondition
    {
        string ColumnLogicalName { get; set; }
        string InternalOperator { get; set; }
        string DisplayOperator { get; set; }
        string ColumnValue { get; set; }
    }
    [Guid("73230A03-99AA-4255-BA8F-81299621199B")]
    [ComVisible(true)]
    public interface ICRMEntity
    {
        string LogicalName { get; set; }
        string Name { get; set; }
    }

    [Guid("BCFA6506-C5BE-4D2C-8D99-13DE501C2481")]
    [ComVisible(true)]
    public interface ICRMOrganization
    {
        string LogicalName { get; set; }
        string Name { get; set; }
        string Uri { get; set; }
        string InstallMode { get; set; }
    }

    [Guid("D2276B56-0665-453F-B519-1C4E10FF920B")]
    [ComVisible(true)]
    public interface IDatatype
    {
        int Precision { get; set; }
        int Scale { get; set; }
        int Length { get; set; }
        string OrgName { get; set; }
    }

    [Guid("62168968-0E51-46C8-B0D2-FF11901DE130")]
    [ComVisible(true)]
    public interface IFilter
    {
        string DisplayType { get; set;  }
        string InternalType { get; set;  }
        ICondition[] Conditions { get; set; }
    }

    [Guid("372BF583-B575-4FBD-97CB-DF8925898949")]
    [ComVisible(true)]
    public interface IResult
    {
        IResultItem[] Items { get; set; }
    }

    [Guid("1A088737-FE1E-4DCD-BD2A-56C4C020A9DB")]
    [ComVisible(true)]
    public interface IResultItem
    {
        string ColumnName { get; set; }
        string Value { get; set; }
    }

    [Guid("A469D913-3A5A-4604-B416-A2902F631FD4")]
    [ComVisible(true)]
    public interface IResultQuery
    {
        bool MoreRecords { get; set; }
        int PageId { get; set; }
        int PageAmount { get; set; }
        string PagingCookie { get; set; }
        IResult[] Results { get; set; }
    }

    #endregion

    #region Interface

    // Neue Guid, wenn die Interface geändert wird!!!
    [Guid("8BC7C384-BCCF-4075-BE64-11C16C4FAA12")]
    [ComVisible(true)]
    public interface ICRMService
    {
        void Connect(string server, string username, string password, string organisationId, string uri, string installMode);
        /// <summary>
        /// COM has no overloading, so the .NET type library exporter gives the second and later
        /// overloads decorated names such as Connect_2; the same applies to GetAllAttributes and
        /// GetData.
        /// </summary>
        void Connect(string server, string username, string password, string installMode);
        /// <summary>
        /// Takes its own server and credentials, whereas the entity, attribute and data methods
        /// below take no connection arguments.
        /// </summary>
        ICRMOrganization[] GetAllOrganizations(string server, string username, string password, string installmode);
        ICRMEntity[] GetAllEntities();
        ICRMAttribute[] GetAllAttributes(ICRMEntity entity);
        ICRMAttribute[] GetAllAttributes(string entityLogicalName);
        /// <summary>
        /// The amount, page and pagingCookie arguments match the PageAmount, PageId and
        /// PagingCookie members of the returned IResultQuery.
        /// </summary>
        IResultQuery GetData(string[] selectedAttributes, string entity, int amount, int page, IFilter filter, string pagingCookie);
        IResultQuery GetData(string[] selectedAttributes, string entity, int amount, int page, string filter, string pagingCookie); // For executing a FetchXML-Filter
        /// <summary>
        /// Takes the same arguments as the IFilter overload of GetData except the paging cookie,
        /// and returns a string instead of an IResultQuery.
        /// </summary>
        string PreviewDataQuery(string[] selectedAttributes, string entity, int amount, int page, IFilter filter);
        string PreviewDataResult(string Query);
    }

    #endregion
}
