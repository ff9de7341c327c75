/*
 * Exposes a COM-registered CRM connection that holds one CRMServer and turns its discovery and
 * metadata results into the CRMLib organization, entity and attribute types. A Connect overload or
 * GetAllOrganizations must run first. Each one builds a new CRMServer, swaps it into the shared
 * field, and only then disposes the server it replaces. The metadata and data methods throw when
 * no server has been set. Data requests go straight to the server; a text filter is first parsed
 * into AND-joined conditions. Attribute lists keep only readable attributes whose type maps to a
 * known .NET type, and entity and attribute lists come back sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using MELMETIX.Accelerator;
using CRMLib;
using Microsoft.Xrm.Sdk.Discovery;

namespace CRMOnline
{
    /// <summary>
    /// The fixed GUID and ProgId give COM clients a stable identity for this ServicedComponent,
    /// which keeps the CRMServer connection between calls.
    /// </summary>
    [Guid("5A88092E-69DE-4bb8-AD8D-8FA8F3552F20")]
    [ProgId("CRMOnline.TARGITCRMOnlineConnect")]
    [ComVisible(true)]
    public class TARGITCRMOnlineConnect : ServicedComponent, ICRMService
    {
        /// <summary>
        /// The current connection is null until a Connect overload or GetAllOrganizations succeeds.
        /// It is replaced on each later call and disposed with this component.
        /// </summary>
        CRMServer server;

        public TARGITCRMOnlineConnect()
            : base()
        { }

        protected override void Dispose(bool disposing)
        {
            // The held server is released only on explicit disposal, not on a finalizer-driven
            // call.
            if (disposing && server != null)
                server.Dispose();
            base.Dispose(disposing);
        }

        #region ICRMService Members

        /// <summary>
        /// Connects through discovery with no preselected organization and reports every
        /// organization that discovery returned, each tagged with the install mode passed in.
        /// </summary>
        public ICRMOrganization[] GetAllOrganizations(string serveraddress, string username, string password, string installmode)
        {
            // The new server is built before the old one is disposed, so a constructor that throws
            // leaves the earlier connection in place.
            var previous = server;
            server = new CRMServer(serveraddress, username, password, null,installmode);
            if (previous != null)
                previous.Dispose();
            OrganizationDetailCollection organisations = server.Organisations;
            List<ICRMOrganization> orgs = new List<ICRMOrganization>();
            foreach (var org in organisations)
            {
                var newOrg = new CRMOrganization();
                newOrg.Name = org.FriendlyName;
                newOrg.LogicalName = org.UniqueName;
                // Uri is the organization service endpoint, the form the six-argument Connect
                // overload turns into its proxy address.
                newOrg.Uri = org.Endpoints[Microsoft.Xrm.Sdk.Discovery.EndpointType.OrganizationService];
                newOrg.InstallMode = installmode;
                orgs.Add(newOrg);
            }
            return orgs.ToArray();
        }

        public ICRMEntity[] GetAllEntities()
        {
            if (server == null)
                throw new Exception("server is null, please call connect() before querying entities or attributes");
            List<CRMEntity> entities = new List<CRMEntity>();
            var entityMetadatas = server.ReadEntities();
            foreach (var entityMetadata in entityMetadatas)
            {
                // Both name fields receive the logical name; the metadata's display name is not
                // read.
                CRMEntity entity = new CRMEntity(entityMetadata.LogicalName, entityMetadata.LogicalName);
                entities.Add(entity);
            }
            return entities.OrderBy(x => x.Name).ToArray();
        }

        public ICRMAttribute[] GetAllAttributes(ICRMEntity entity)
        {
            if (server == null)
                throw new Exception("server is null, please call connect() before querying entities or attributes");
            List<CRMAttribute> attributes = new List<CRMAttribute>();
            // Only the entity's LogicalName drives the metadata request.
            var attributeMetadatas = server.ReadAttributes(entity.LogicalName);
            foreach (var attributeMetadata in attributeMetadatas)
            {
                // Comparing the nullable flag with true drops attributes whose IsValidForRead is
                // false or unset.
                if (attributeMetadata.IsValidForRead == true)
                {
                    CRMAttribute attribute = new CRMAttribute();
                    attribute.Name = attributeMetadata.LogicalName;
                    attribute.AttributeOf = attributeMetadata.AttributeOf;
                    attribute.LogicalName = attributeMetadata.LogicalName;
                    attribute.DataType = GetDataType(attributeMetadata);
                    // A null data type means the attribute type is unmapped (Virtual, PartyList,
                    // ManagedProperty or any unlisted type), so the attribute is left out.
                    if (attribute.DataType != null)
                        attributes.Add(attribute);
                }
            }
            return attributes.OrderBy(x => x.Name).ToArray();
        }

        public IResultQuery GetData(string[] selectedAttributes, string entity, int amount, int page, IFilter filter, string pagingCookie)
        {
            if (server == null)
                throw new Exception("server is null, please call connect() before querying entities or attributes");
            return server.GetData(selectedAttributes, entity, amount, page, filter, pagingCookie);
        }

        /// <summary>
        /// In this text-filter overload, an empty string sends no filter at all.
        /// </summary>
        public IResultQuery GetData(string[] selectedAttributes, string entity, int amount, int page, string filter, string pagingCookie)
        {
            if (server == null)
                throw new Exception("server is null, please call connect() before querying entities or attributes");
            var criteria = getFilterFromList(filter);
            return server.GetData(selectedAttributes, entity, amount, page, criteria, pagingCookie);
        }

        /// <summary>
        /// Parses column,operator,value triples separated by semicolons into an AND filter. For
        /// example, "statecode,eq,0;name,like,A%;" gives two conditions, and the trailing empty
        /// segment is skipped. An empty string yields null, not an empty filter. The operator text
        /// goes through unchanged as InternalOperator, while DisplayOperator is always "=". A
        /// segment with fewer than three comma parts throws IndexOutOfRangeException, and extra
        /// parts are ignored.
        /// </summary>
        private IFilter getFilterFromList(string criteriaString)
        {
            IFilter criteria = null;
            if (criteriaString != "")
            {
                criteria = new Filter();
                criteria.DisplayType = "And";
                criteria.InternalType = "and";
                List<ICondition> conditions = new List<ICondition>();
                var conditionsStrings = criteriaString.Split(';');
                foreach (string condString in conditionsStrings)
                {
                    if (condString != "")
                    {
                        var values = condString.Split(',');
                        ICondition condition = new Condition();
                        condition.ColumnLogicalName = values[0];
                        condition.ColumnValue = values[2];
                        condition.DisplayOperator = "=";
                        condition.InternalOperator = values[1];
                        conditions.Add(condition);
                    }
                }
                criteria.Conditions = conditions.ToArray();
            }
            return criteria;
        }

        /// <summary>
        /// Connects via discovery and uses the first organization that discovery returns.
        /// </summary>
        public void Connect(string serveraddress, string username, string password, string installMode)
        {
            var previous = server;
            server = new CRMServer(serveraddress, username, password, null, installMode);
            if (previous != null)
                previous.Dispose();
        }

        /// <summary>
        /// Connects straight to the given organization service Uri without discovery, so the new
        /// server's Organisations stays unset.
        /// </summary>
        public void Connect(string serveraddress, string username, string password, string organisationId, string Uri, string installMode)
        {
            var previous = server;
            server = new CRMServer(serveraddress, username, password, organisationId, Uri, installMode);
            if (previous != null)
                previous.Dispose();
        }

        /// <summary>
        /// OrgName is the attribute type code's name. Length is the MaxLength of string and memo
        /// columns, 100 for identifier, lookup, owner and customer columns, and 0 otherwise.
        /// Returns null when ResolveDataType finds no .NET type; the resolved Type only decides
        /// that and is not stored.
        /// </summary>
        private IDatatype GetDataType(Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attributeMetadata)
        {
            var dataType = new Datatype();
            // An unset AttributeType prints as an empty string, which matches no case, so the null
            // return happens before .Value below could throw.
            Type systemType = ResolveDataType(attributeMetadata.AttributeType.ToString());
            if (systemType == null)
                return null;
            dataType.OrgName = attributeMetadata.AttributeType.Value.ToString();
            if (attributeMetadata is Microsoft.Xrm.Sdk.Metadata.StringAttributeMetadata)
                dataType.Length = ((Microsoft.Xrm.Sdk.Metadata.StringAttributeMetadata)attributeMetadata).MaxLength.Value;
            else if (attributeMetadata is Microsoft.Xrm.Sdk.Metadata.MemoAttributeMetadata)
                dataType.Length = ((Microsoft.Xrm.Sdk.Metadata.MemoAttributeMetadata)attributeMetadata).MaxLength.Value;
            else if (dataType.OrgName == "Uniqueidentifier" || dataType.OrgName == "Lookup" || dataType.OrgName == "Owner" || dataType.OrgName == "Customer")
                dataType.Length = 100;
            else
                dataType.Length = 0;
            return dataType;
        }

        /// <summary>
        /// Virtual, PartyList, ManagedProperty and any unlisted name give null. Money and Decimal
        /// map to double; Picklist, State, Status and EntityName map to int.
        /// </summary>
        private Type ResolveDataType(string name)
        {
            Type type = null;

            switch (name)
            {
                case "Picklist":
                    type = typeof(Int32);
                    break;
                case "Virtual":
                    type = null;
                    break;
                case "Uniqueidentifier":
                    type = typeof(string);
                    break;
                case "String":
                    type = typeof(string);
                    break;
                case "Double":
                    type = typeof(double);
                    break;
                case "Integer":
                    type = typeof(Int32);
                    break;
                case "Money":
                    type = typeof(double);
                    break;
                case "Lookup":
                    type = typeof(string);
                    break;
                case "DateTime":
                    type = typeof(DateTime);
                    break;
                case "Boolean":
                    type = typeof(bool);
                    break;
                case "Memo":
                    type = typeof(string);
                    break;
                case "Decimal":
                    type = typeof(double);
                    break;
                case "Owner":
                    type = typeof(string);
                    break;
                case "EntityName":
                    type = typeof(int);
                    break;
                case "State":
                    type = typeof(int);
                    break;
                case "Status":
                    type = typeof(int);
                    break;
                case "BigInt":
                    type = typeof(long);
                    break;
                case "PartyList":
                    type = null;
                    break;
                case "ManagedProperty":
                    type = null;
                    break;
                case "Customer":
                    type = typeof(string);
                    break;
            }
            return type;
        }
        /// <summary>
        /// Returns the FetchXML that GetData would send for this page, without running it and with
        /// no paging cookie.
        /// </summary>
        public string PreviewDataQuery(string[] selectedAttributes, string entity, int amount, int page, IFilter filter)
        {
            return server.GenerateQuery(selectedAttributes.ToList(), entity, amount, page, filter, null);
        }

        /// <summary>
        /// Runs caller-supplied FetchXML and returns the raw result XML string.
        /// </summary>
        public string PreviewDataResult(string Query)
        {
            return server.ExecuteFetchXml(Query);
        }

        /// <summary>
        /// Wraps the logical name in a CRMEntity, using it for both name fields, and delegates.
        /// </summary>
        public ICRMAttribute[] GetAllAttributes(string entityLogicalName)
        {
            ICRMEntity entity = new CRMEntity(entityLogicalName, entityLogicalName);
            return GetAllAttributes(entity);
        }
        #endregion
    }
}
