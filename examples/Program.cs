/*
 * Uses its five arguments in order as server, user name, password, install mode and entity name.
 * It must call Connect before any metadata or data call, since the tests show such calls throw
 * beforehand.
 */
using System;
using CRMLib;

namespace CRMOnline.Example
{
    /// <summary>
    /// Drives the COM class through ICRMService as a host program does: pick an organisation,
    /// connect to it, read the metadata and the first page of one entity.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: mono Example.exe <server> <username> <password> <installmode> <entity>");
                return 1;
            }
            string server = args[0], username = args[1], password = args[2], installMode = args[3], entity = args[4];
            ICRMService crm = new TARGITCRMOnlineConnect();

            ICRMOrganization[] organizations = crm.GetAllOrganizations(server, username, password, installMode);
            foreach (ICRMOrganization organization in organizations)
                Console.WriteLine("{0}\t{1}\t{2}", organization.Name, organization.LogicalName, organization.Uri);

            // An empty organisation list makes this index throw, as nothing is checked first.
            ICRMOrganization first = organizations[0];
            crm.Connect(server, username, password, first.LogicalName, first.Uri, first.InstallMode);
            Console.WriteLine("{0} entities", crm.GetAllEntities().Length);
            foreach (ICRMAttribute attribute in crm.GetAllAttributes(entity))
                Console.WriteLine("{0}\t{1}", attribute.Name, attribute.DataType.OrgName);

            // An empty column list asks for every attribute; the tests show it becomes
            // <all-attributes /> in the query.
            string[] allAttributes = new string[0];
            Console.WriteLine(crm.PreviewDataQuery(allAttributes, entity, 10, 1, null));
            // The cast picks the IFilter overload, since a bare null would fit the string filter
            // overload too; page size 10, page 1 and no paging cookie match the preview above.
            IResultQuery page = crm.GetData(allAttributes, entity, 10, 1, (IFilter)null, null);
            foreach (IResult record in page.Results)
            {
                foreach (IResultItem item in record.Items)
                    Console.Write("{0}={1} ", item.ColumnName, item.Value);
                Console.WriteLine();
            }
            return 0;
        }
    }
}
