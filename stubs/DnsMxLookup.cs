// Stand-in for the Windows DNS API (Dnsapi DnsQuery_W) behind MxResolver: answers MX queries with DnsClient.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DnsClient;
using DravaZo.Outbound;

internal static class DnsMxLookup
{
    public static MxRecord[] QueryMx(string name, string dnsAddr)
    {
        LookupClient client = string.IsNullOrEmpty(dnsAddr) ? new LookupClient() : new LookupClient(IPAddress.Parse(dnsAddr));
        IDnsQueryResponse response;
        try { response = client.Query(name, QueryType.MX); }
        catch (DnsResponseException) { throw new DnsQueryException(DnsQueryException.ERROR_TIMEOUT, name); }
        if (response.HasError)
            throw new DnsQueryException(9000 + (int)response.Header.ResponseCode, name);
        List<MxRecord> list = response.Answers.MxRecords().Select(r => new MxRecord(r.Exchange.Value.TrimEnd('.'), r.Preference)).ToList();
        list.AddRange(response.Answers.CnameRecords().Select(r => new MxRecord(r.CanonicalName.Value.TrimEnd('.'), 10000) { IsAlias = true }));
        return list.Count == 0 ? new MxRecord[] { new MxRecord(name, 0) } : list.OrderBy(r => r.Preference).ToArray();
    }
}
