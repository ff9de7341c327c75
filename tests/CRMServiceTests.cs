/*
 * Checks the COM class against a fake organisation service, putting the class into a connected
 * state through reflection without any network call. Each test sets the response RecordingService
 * hands back, calls one public method, then asserts on the request sent, often the exact FetchXML
 * text, and on the value returned. xUnit builds a fresh test class per test, so the service starts
 * empty each time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CRMLib;
using CRMOnline;
using MELMETIX.Accelerator;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CRMOnline.Tests
{
    /// <summary>
    /// Stands in for the organisation service: records the request and answers the response the
    /// test set.
    /// </summary>
    class RecordingService : IOrganizationService
    {
        /// <summary>
        /// Only the last request is kept, so a test making several calls checks the latest one.
        /// </summary>
        public OrganizationRequest Request;
        /// <summary>
        /// Returned unchanged for every request and null until a test sets it.
        /// </summary>
        public OrganizationResponse Response;

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            Request = request;
            return Response;
        }

        /// <summary>
        /// The other members throw, so a test fails if the class reaches the service through
        /// anything but Execute.
        /// </summary>
        public Guid Create(Entity entity) { throw new NotSupportedException(); }
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public EntityCollection RetrieveMultiple(QueryBase query) { throw new NotSupportedException(); }
    }

    public class CRMServiceTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly RecordingService service = new RecordingService();

        /// <summary>
        /// The COM class as after Connect: its server talks to the recording service.
        /// </summary>
        TARGITCRMOnlineConnect Connected()
        {
            // Builds a server without running any constructor, so no sign-in or connection
            // happens; only its private service field is set and every other field keeps its
            // default.
            var server = (CRMServer)FormatterServices.GetUninitializedObject(typeof(CRMServer));
            typeof(CRMServer).GetField("service", Private).SetValue(server, service);
            var crm = new TARGITCRMOnlineConnect();
            // Placing the server in the private server field is what makes the class count as
            // connected; without it the calls throw, as the last test shows.
            typeof(TARGITCRMOnlineConnect).GetField("server", Private).SetValue(crm, server);
            return crm;
        }

        /// <summary>
        /// Sets a public property by name and returns the target, so calls nest as in
        /// Readable(With(...)).
        /// </summary>
        static T With<T>(T target, string property, object value)
        {
            typeof(T).GetProperty(property).SetValue(target, value);
            return target;
        }

        static T Readable<T>(T attribute) where T : AttributeMetadata
        {
            // The cast matches the property's nullable bool type; attributes not marked this way
            // are expected to be left out.
            return With(attribute, "IsValidForRead", (bool?)true);
        }

        void AnswerFetch(string fetchResult)
        {
            service.Response = new ExecuteFetchResponse();
            service.Response.Results["FetchXmlResult"] = fetchResult;
        }

        string SentFetch()
        {
            // Casts the last request, so it throws if the last call sent something other than a
            // fetch.
            return ((ExecuteFetchRequest)service.Request).FetchXml;
        }

        [Fact]
        public void GetAllEntities_returns_entities_sorted_by_logical_name()
        {
            service.Response = new RetrieveAllEntitiesResponse();
            // Given out of order so that the sorted result is shown to come from the class.
            service.Response.Results["EntityMetadata"] = new[]
            {
                new EntityMetadata { LogicalName = "contact" },
                new EntityMetadata { LogicalName = "account" },
            };

            var entities = Connected().GetAllEntities();

            Assert.Equal(new[] { "account", "contact" }, entities.Select(e => e.LogicalName));
            Assert.All(entities, e => Assert.IsType<CRMEntity>(e));
            Assert.Equal(EntityFilters.Entity, ((RetrieveAllEntitiesRequest)service.Request).EntityFilters);
        }

        [Fact]
        public void GetAllAttributes_returns_readable_mapped_attributes_with_type_and_length()
        {
            var entity = new EntityMetadata { LogicalName = "account" };
            // Six attributes: secret is not readable and entityimage is an image, and the expected
            // list drops both, keeping the other four in name order.
            With(entity, "Attributes", new AttributeMetadata[]
            {
                Readable(new StringAttributeMetadata { LogicalName = "name", MaxLength = 160 }),
                new StringAttributeMetadata { LogicalName = "secret", MaxLength = 10 },
                Readable(new MemoAttributeMetadata { LogicalName = "description", MaxLength = 2000 }),
                Readable(With(new LookupAttributeMetadata { LogicalName = "ownerid" }, "AttributeType", (AttributeTypeCode?)AttributeTypeCode.Owner)),
                Readable(new IntegerAttributeMetadata { LogicalName = "amount" }),
                Readable(new ImageAttributeMetadata { LogicalName = "entityimage" }),
            });
            service.Response = new RetrieveEntityResponse();
            service.Response.Results["EntityMetadata"] = entity;
            var crm = Connected();

            // Both overloads, by logical name and by entity object, must send a request for
            // account and give the same list.
            foreach (var attributes in new[] { crm.GetAllAttributes("account"), crm.GetAllAttributes(new CRMEntity("Account", "account")) })
            {
                Assert.Equal("account", ((RetrieveEntityRequest)service.Request).LogicalName);
                // Length is MaxLength for text types, 100 for the owner lookup and 0 for the
                // integer; for example name with MaxLength 160 reads "name String 160".
                Assert.Equal(
                    new[] { "amount Integer 0", "description Memo 2000", "name String 160", "ownerid Owner 100" },
                    attributes.Select(a => a.Name + " " + a.DataType.OrgName + " " + a.DataType.Length));
            }
        }

        [Fact]
        public void GetData_with_filter_sends_the_page_query_and_returns_the_page()
        {
            // The paging cookie arrives escaped inside an attribute and must come back decoded;
            // the owner value carries name, yomi and type attributes that are expected to become
            // extra columns.
            AnswerFetch("<resultset morerecords=\"1\" paging-cookie=\"&lt;cookie page=&quot;2&quot; /&gt;\">"
                + "<result><name>Contoso</name><ownerid name=\"Bob\" yomi=\"Bobby\" type=\"8\" dsc=\"0\">{42}</ownerid></result>"
                + "<result><name>Fabrikam</name></result></resultset>");
            var filter = new Filter
            {
                InternalType = "or",
                Conditions = new ICondition[] { new Condition { ColumnLogicalName = "statecode", InternalOperator = "eq", ColumnValue = "0" } },
            };

            var page = Connected().GetData(new[] { "name", "ownerid" }, "account", 10, 2, filter, "<cookie page=\"1\" />");

            // The cookie is escaped into the fetch element, the filter goes before the attribute
            // elements, and the columns keep the given order.
            Assert.Equal("<fetch distinct=\"false\" page=\"2\" count=\"10\" paging-cookie=\"&lt;cookie page=&quot;1&quot; /&gt;\" mapping=\"logical\" output-format=\"xml-platform\" version=\"1.0\">"
                + "<entity name=\"account\"><filter type=\"or\"><condition attribute=\"statecode\" operator=\"eq\" value=\"0\" /></filter>"
                + "<attribute name=\"name\" /><attribute name=\"ownerid\" /></entity></fetch>", SentFetch());
            Assert.True(page.MoreRecords);
            // PageId and PageAmount echo the page and count arguments.
            Assert.Equal(2, page.PageId);
            Assert.Equal(10, page.PageAmount);
            Assert.Equal("<cookie page=\"2\" />", page.PagingCookie);
            Assert.Equal(2, page.Results.Length);
            // From type="8" the class is expected to add owneridtype and four type-code columns,
            // all 8, while dsc adds nothing.
            Assert.Equal(
                new[] { "name=Contoso", "ownerid={42}", "owneridname=Bob", "owneridyominame=Bobby", "owneridtype=8",
                        "ownerobjecttypecode=8", "ownertypecode=8", "owneridobjecttypecode=8", "owneridtypecode=8" },
                page.Results[0].Items.Select(i => i.ColumnName + "=" + i.Value));
            // A record lacking a column gets no item for it rather than an empty one.
            Assert.Equal(new[] { "name=Fabrikam" }, page.Results[1].Items.Select(i => i.ColumnName + "=" + i.Value));
        }

        [Fact]
        public void GetData_with_text_filter_sends_one_and_filter_or_none()
        {
            AnswerFetch("<resultset morerecords=\"0\" />");
            var crm = Connected();

            // The text filter is column,operator,value parts split by semicolons; the trailing
            // semicolon adds no condition, and all parts join one and filter.
            var page = crm.GetData(new[] { "name" }, "account", 5, 1, "statecode,eq,0;name,like,A%;", null);

            Assert.Contains("<filter type=\"and\"><condition attribute=\"statecode\" operator=\"eq\" value=\"0\" />"
                + "<condition attribute=\"name\" operator=\"like\" value=\"A%\" /></filter>", SentFetch());
            Assert.False(page.MoreRecords);
            // With no paging-cookie attribute and no result elements, the cookie is null and the
            // results empty.
            Assert.Null(page.PagingCookie);
            Assert.Empty(page.Results);

            // An empty filter text leaves out the filter element entirely.
            crm.GetData(new[] { "name" }, "account", 5, 1, "", null);
            Assert.DoesNotContain("<filter", SentFetch());

            // A part with only two fields is expected to fail by indexing past its end, not to be
            // skipped.
            Assert.Throws<IndexOutOfRangeException>(() => crm.GetData(new[] { "name" }, "account", 5, 1, "statecode,eq", null));
        }

        [Fact]
        public void PreviewDataQuery_builds_fetch_for_all_attributes_without_filter()
        {
            var query = Connected().PreviewDataQuery(new string[0], "contact", 50, 1, null);

            Assert.Equal("<fetch distinct=\"false\" page=\"1\" count=\"50\" mapping=\"logical\" output-format=\"xml-platform\" version=\"1.0\">"
                + "<entity name=\"contact\"><all-attributes /></entity></fetch>", query);
            // The preview only builds text; a null request shows the service was never called.
            Assert.Null(service.Request);
        }

        [Fact]
        public void PreviewDataResult_runs_the_query_text_and_returns_the_result_text()
        {
            AnswerFetch("<resultset morerecords=\"0\"><result><name>A</name></result></resultset>");

            var result = Connected().PreviewDataResult("<fetch><entity name=\"account\" /></fetch>");

            // The query text goes out unchanged and the raw result text comes back.
            Assert.Equal("<fetch><entity name=\"account\" /></fetch>", SentFetch());
            Assert.Equal("<resultset morerecords=\"0\"><result><name>A</name></result></resultset>", result);
        }

        [Fact]
        public void Jobs_before_connect_ask_for_connect()
        {
            var crm = new TARGITCRMOnlineConnect();
            Action[] jobs =
            {
                () => crm.GetAllEntities(),
                () => crm.GetAllAttributes("account"),
                () => crm.GetData(new[] { "name" }, "account", 10, 1, (IFilter)null, null),
                () => crm.GetData(new[] { "name" }, "account", 10, 1, "", null),
            };

            foreach (var job in jobs)
                Assert.Contains("please call connect()", Assert.Throws<Exception>(job).Message);
        }
    }
}
