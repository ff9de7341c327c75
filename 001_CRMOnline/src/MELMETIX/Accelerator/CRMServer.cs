/*
 * Wraps a Microsoft Dynamics CRM SDK connection. A constructor authenticates with user and device
 * credentials, optionally runs organization discovery, and opens one OrganizationServiceProxy
 * whose IOrganizationService handle carries every later request. Metadata reads return entity and
 * attribute metadata. Data reads build FetchXML from an entity, column list, page settings and
 * optional filter, run it through ExecuteFetch, and flatten the returned resultset into CRMLib
 * results with their paging state. The proxy is owned here and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Services.Utility;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using CRMLib;
using System.Xml;

namespace MELMETIX.Accelerator
{
    public class CRMServer : IDisposable
    {
        public string ServerAddress { get; set; }
        public ClientCredentials Credentials { get; set; }

        public ClientCredentials DeviceCredentials { get; set; }

        public bool UsesSecureSocketLayer { get; set; }
        /// <summary>
        /// Set only by the discovery constructor.
        /// </summary>
        public Uri DiscoveryUri { get; private set; }


        /// <summary>
        /// This proxy is owned here and is also held as service, through which every request is
        /// executed.
        /// </summary>
        private OrganizationServiceProxy serviceProxy;
        private IOrganizationService service;

        public OrganizationDetailCollection Organisations { get; set; }


        public string CRMVersion { get; set; }

        private OrganizationDetail organizationDetail;

        /// <summary>
        /// Discovers organizations into Organisations, then opens the organization service for
        /// organizationDetail or, when that is null, for the first discovered organization. The
        /// discovery proxy is disposed right after its single call.
        /// </summary>
        public CRMServer(string address, string username, string password, OrganizationDetail organizationDetail, string installMode)
        {
            this.organizationDetail = organizationDetail;
            this.ServerAddress = address;

            this.UsesSecureSocketLayer = true;

            this.Credentials = new ClientCredentials();
            this.Credentials.UserName.UserName = username;
            this.Credentials.UserName.Password = password;
            this.DeviceCredentials = GetDeviceCredentials();

            // The discovery host is the address prefixed with dev. when installMode is exactly
            // "Normal", and with disco. for any other value including null. The path is the 2011
            // Discovery.svc endpoint.
            if (this.UsesSecureSocketLayer)
            {
                if (installMode == "Normal")
                {
                    this.DiscoveryUri = new Uri(String.Format("https://dev.{0}/XRMServices/2011/Discovery.svc", address));
                }
                else
                {
                    this.DiscoveryUri = new Uri(String.Format("https://disco.{0}/XRMServices/2011/Discovery.svc", address));
                }
            }
            else
            {
                if (installMode == "Normal")
                {
                    this.DiscoveryUri = new Uri(String.Format("http://dev.{0}/XRMServices/2011/Discovery.svc", address));
                }
                else
                {
                    this.DiscoveryUri = new Uri(String.Format("http://disco.{0}/XRMServices/2011/Discovery.svc", address));
                }
            }


            using (var serviceProxy =
                new DiscoveryServiceProxy(
                    this.DiscoveryUri,
                    null,
                    this.Credentials,
                    this.DeviceCredentials))
            {
                this.Organisations = DiscoverOrganizations(serviceProxy);
            }
            if (this.organizationDetail != null)
            {
                var organizationUri = new Uri(organizationDetail.Endpoints[EndpointType.OrganizationService]);

                this.serviceProxy =
                new OrganizationServiceProxy(
                    organizationUri,
                    null,
                    this.Credentials,
                    this.DeviceCredentials);

                // EnableProxyTypes lets responses come back as early-bound types from loaded
                // assemblies.
                this.serviceProxy.EnableProxyTypes();
                // This ten-hour timeout applies to every request sent through this proxy.
                this.serviceProxy.Timeout = new TimeSpan(10, 0, 0);
                this.service = this.serviceProxy;
            }
            else
            {
                // An empty discovery result throws on this index.
                var organizationUri = new Uri(Organisations[0].Endpoints[EndpointType.OrganizationService]);

                this.serviceProxy =
                new OrganizationServiceProxy(
                    organizationUri,
                    null,
                    this.Credentials,
                    this.DeviceCredentials);

                this.serviceProxy.EnableProxyTypes();
                this.serviceProxy.Timeout = new TimeSpan(10, 0, 0);
                this.service = this.serviceProxy;
            }
        }

        /// <summary>
        /// Opens the organization service at uri directly, so Organisations and DiscoveryUri stay
        /// null on instances built this way.
        /// </summary>
        public CRMServer(string address, string username, string password, string organizationId, string uri, string installmode)
        {
            this.UsesSecureSocketLayer = true;

            this.Credentials = new ClientCredentials();
            this.Credentials.UserName.UserName = username;
            this.Credentials.UserName.Password = password;
            this.DeviceCredentials = GetDeviceCredentials();

            Uri organizationUri = new Uri(uri);
            this.serviceProxy =
            new OrganizationServiceProxy(
                organizationUri,
                null,
                this.Credentials,
                this.DeviceCredentials);

            this.serviceProxy.EnableProxyTypes();
            this.serviceProxy.Timeout = new TimeSpan(10, 0, 0);
            this.service = this.serviceProxy;


        }

        /// <summary>
        /// Each constructor sets the proxy before returning, so any fully built instance has one to
        /// release.
        /// </summary>
        public void Dispose()
        {
            this.serviceProxy.Dispose();
        }

        /// <summary>
        /// These device credentials accompany the user credentials on every proxy this class opens.
        /// </summary>
        private ClientCredentials GetDeviceCredentials()
        {
            return DeviceIdManager.LoadOrRegisterDevice();
        }

        /// <summary>
        /// Makes one RetrieveOrganizations call; Details lists the organizations returned for these
        /// credentials.
        /// </summary>
        private OrganizationDetailCollection DiscoverOrganizations(IDiscoveryService service)
        {
            RetrieveOrganizationsRequest orgRequest = new RetrieveOrganizationsRequest();
            RetrieveOrganizationsResponse orgResponse = (RetrieveOrganizationsResponse)service.Execute(orgRequest);

            return orgResponse.Details;
        }

        /// <summary>
        /// Requests entity-level metadata only, without attributes, including unpublished
        /// customizations, and sorts it by logical name.
        /// </summary>
        public List<EntityMetadata> ReadEntities()
        {
            var retrieveAllEntitiesRequest = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = true
            };
            var entityResponse =
                (RetrieveAllEntitiesResponse)service.Execute(retrieveAllEntitiesRequest);
            return entityResponse.EntityMetadata.OrderBy(x => x.LogicalName).ToList();
        }

        /// <summary>
        /// Returns one entity's attributes in service order; the caller filters and sorts them.
        /// </summary>
        public AttributeMetadata[] ReadAttributes(string entityName)
        {
            var retrieveEntityRequest = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityName
            };
            var entityResponse =
                (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
            return entityResponse.EntityMetadata.Attributes;
        }
        /// <summary>
        /// MoreRecords is true only when the resultset's morerecords attribute is exactly "1". The
        /// paging cookie is copied only when present, and PageAmount and PageId echo the request.
        /// </summary>
        public IResultQuery GetData(string[] selectedAttributes, string entity, int amount, int page, IFilter filter, string pagingCookie)
        {
            IResultQuery result = new ResultQuery();
            string fetchXml = GenerateQuery(selectedAttributes.ToList(), entity, amount, page, filter, pagingCookie);
            string resultQuery = ExecuteFetchXml(fetchXml);
            XmlDocument xmlResult = new XmlDocument();
            xmlResult.LoadXml(resultQuery);

            result.MoreRecords = xmlResult.SelectSingleNode("resultset").Attributes["morerecords"].Value == "1" ? true : false;
            result.PageAmount = amount;
            result.PageId = page;
            if (xmlResult.SelectSingleNode("resultset").Attributes["paging-cookie"] != null)
                result.PagingCookie = xmlResult.SelectSingleNode("resultset").Attributes["paging-cookie"].Value;
            result.Results = ExtractItems(xmlResult);
            return result;
        }

        private XmlNode CreateNode(XmlNode parent, string name)
        {
            XmlNode node = parent.OwnerDocument.CreateElement(name);
            return node;
        }
        private XmlAttribute CreateAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attr = node.OwnerDocument.CreateAttribute(name);
            attr.Value = value;
            return attr;
        }
        /// <summary>
        /// Example: entity account, page 2, amount 50, one condition and columns name and
        /// accountid. This gives a fetch element with page 2, count 50, mapping logical and
        /// output-format xml-platform, holding an entity element named account with a filter, one
        /// condition and two attribute elements.
        /// </summary>
        public string GenerateQuery(List<string> selectedAttributes, string entity, int amount, int page, IFilter filter, string pagingCookie)
        {
            XmlDocument doc = new XmlDocument();
            var root = doc.AddRootNode("fetch");
            root.AddAttribute("distinct", "false");
            root.AddAttribute("page", page.ToString());
            root.AddAttribute("count", amount.ToString());
            if (pagingCookie != null)
                root.AddAttribute("paging-cookie", pagingCookie);
            root.AddAttribute("mapping", "logical");
            root.AddAttribute("output-format", "xml-platform");
            root.AddAttribute("version", "1.0");
            var node = root.AddNode("entity");
            node.AddAttribute("name", entity);
            if (filter != null)
            {
                // A filter with an empty Conditions array adds no filter element, so the query
                // runs unfiltered.
                if (filter.Conditions.Length > 0)
                {
                    var filterNode = node.AddNode("filter");
                    filterNode.AddAttribute("type", filter.InternalType);
                    foreach (ICondition condition in filter.Conditions)
                    {
                        var conditionNode = filterNode.AddNode("condition");
                        conditionNode.AddAttribute("attribute", condition.ColumnLogicalName);
                        conditionNode.AddAttribute("operator", condition.InternalOperator);
                        conditionNode.AddAttribute("value", condition.ColumnValue);
                    }
                }
            }
            // An empty column list requests every column through all-attributes, and the loop
            // below then adds nothing.
            if (selectedAttributes == null || (selectedAttributes != null && selectedAttributes.Count == 0))
                node.AddNode("all-attributes");
            foreach (string attr in selectedAttributes)
            {
                var attributeNode = node.AddNode("attribute");
                attributeNode.AddAttribute("name", attr);
            }
            // A leading XML declaration is dropped so the returned string begins with the fetch
            // element.
            if (doc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                doc.RemoveChild(doc.FirstChild);
            return doc.OuterXml;
        }

        /// <summary>
        /// The returned string is the resultset XML that GetData parses for paging attributes and
        /// result rows.
        /// </summary>
        public string ExecuteFetchXml(string xml)
        {
            var fetchReq = new ExecuteFetchRequest();
            fetchReq.FetchXml = xml;
            var fetchRsp = (ExecuteFetchResponse)service.Execute(fetchReq);
            return fetchRsp.FetchXmlResult;
        }

        /// <summary>
        /// Turns each result element into a Result with one item per child element, valued by its
        /// text. Extra items come from type, name and yomi attributes; other attributes are
        /// ignored.
        /// </summary>
        private IResult[] ExtractItems(XmlDocument xml)
        {
            List<IResult> results = new List<IResult>();
            var resultNodes = xml.SelectNodes("resultset/result");
            foreach (XmlNode node in resultNodes)
            {
                var result = new Result();
                results.Add(result);
                var items = new List<IResultItem>();

                foreach (XmlNode nodeInner in node.ChildNodes)
                {
                    var item = new ResultItem();
                    item.ColumnName = nodeInner.Name;
                    item.Value =nodeInner.InnerText;
                    items.Add(item);
                    // Example: a child ownerid with type="v" then name="n" yields ownerid, then
                    // owneridtype, ownerobjecttypecode, ownertypecode, owneridobjecttypecode and
                    // owneridtypecode (all v), then owneridname (n).
                    foreach (XmlAttribute attr in nodeInner.Attributes)
                    {
                        var attributeName = attr.Name;

                        if (attributeName == "type" || attributeName == "name" || attributeName == "yomi")
                        {
                            // yomi is renamed before the column is built, so it gets the yominame
                            // suffix.
                            if (attributeName == "yomi")
                                attributeName = "yominame";

                            var itemAttr = new ResultItem();
                            itemAttr.ColumnName = nodeInner.Name + attributeName;
                            itemAttr.Value = attr.Value;
                            items.Add(itemAttr);
                        }
                        if (attributeName == "type")
                        {
                            // Names ending in id also get copies under the name minus its last two
                            // characters, so one type value fills both naming forms.
                            if (nodeInner.Name.EndsWith("id"))
                            {
                                attributeName = nodeInner.Name.Remove(nodeInner.Name.Length - 2, 2) + "objecttypecode";

                                var itemAttrobjecttypecode = new ResultItem();
                                itemAttrobjecttypecode.ColumnName = attributeName;
                                itemAttrobjecttypecode.Value = attr.Value;
                                items.Add(itemAttrobjecttypecode);
                                attributeName = nodeInner.Name.Remove(nodeInner.Name.Length - 2, 2) + "typecode";

                                var itemAttrtypecode = new ResultItem();
                                itemAttrtypecode.ColumnName = attributeName;
                                itemAttrtypecode.Value = attr.Value;
                                items.Add(itemAttrtypecode);
                            }
                            attributeName = nodeInner.Name + "objecttypecode";

                            var itemAttr2 = new ResultItem();
                            itemAttr2.ColumnName = attributeName;
                            itemAttr2.Value = attr.Value;
                            items.Add(itemAttr2);
                            attributeName = nodeInner.Name + "typecode";

                            var itemAttr3 = new ResultItem();
                            itemAttr3.ColumnName = attributeName;
                            itemAttr3.Value = attr.Value;
                            items.Add(itemAttr3);

                        }
                    }
                }
                result.Items = items.ToArray();

            }
            return results.ToArray();
        }
    }
}
