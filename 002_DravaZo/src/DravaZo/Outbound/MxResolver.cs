/*
 * Resolves the mail exchangers of a domain or e-mail address. On Windows, QueryMx calls the native
 * DnsQuery_W, optionally pointed at one IPv4 DNS server through a hand-built server list. It then
 * walks the returned linked list of records, keeps MX and CNAME entries, sorts them by preference
 * and frees the native list. On other systems it passes the domain to DnsMxLookup. Failure codes
 * become DnsQueryException, and the async overloads only move the blocking call onto the thread
 * pool.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;

class MxResolver
{
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DnsQuery(IntPtr lpstrName, DnsRecordType wType, DnsQueryOptions options, IntPtr pExtra, ref IntPtr ppQueryResultsSet, IntPtr pReserved);

    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void DnsRecordListFree(IntPtr pRecordList, int freeType);

    public static MxRecord[] QueryMx(string domainName, string dnsAddr)
    {
        string strName = ExtractDomain(domainName);
        if (!OperatingSystem.IsWindows())
            return DnsMxLookup.QueryMx(strName, dnsAddr);
        IntPtr pExtra = CreateDnsServerList(dnsAddr);

        IntPtr pQueryResultsSet = IntPtr.Zero;

        var pName = Marshal.StringToBSTR(strName);
        int resultCode = DnsQuery(pName, DnsRecordType.Mx, DnsQueryOptions.Standard, pExtra, ref pQueryResultsSet, IntPtr.Zero);

        // The server list and the name are freed before the result code is checked, so they are
        // released on the throwing path as well.
        if (pExtra != IntPtr.Zero)
            Marshal.FreeHGlobal(pExtra);
        Marshal.FreeBSTR(pName);

        // For this result code the domain itself is returned as the single exchanger, with
        // preference 0.
        if (resultCode == 9501)
            return new MxRecord[] { new MxRecord(strName, 0) };

        // Any other nonzero code throws. DnsQueryException marks 123 and codes between 9001 and
        // 9999 as permanent, except 9002 and 9005.
        if (resultCode != (int)DnsResponseCode.Success)
            throw new DravaZo.Outbound.DnsQueryException(resultCode, strName);

        // ReadRecords also frees pQueryResultsSet, so the pointer must not be used after this
        // call.
        return ReadRecords(pQueryResultsSet);
    }

    public static MxRecord[] QueryMx(string domainName)
    {
        return QueryMx(domainName, null);
    }

    public static async Task<MxRecord[]> QueryMxAsync(string domainName, string dnsAddr)
    {
        // Task.Run moves the blocking native or fallback lookup onto a thread-pool thread; any
        // exception surfaces when the task is awaited.
        return await Task.Run(() => QueryMx(domainName, dnsAddr));
    }
    public static async Task<MxRecord[]> QueryMxAsync(string domainName)
    {
        return await QueryMxAsync(domainName, null);
    }

    private static string ExtractDomain(string sourceName)
    {
        int pos = sourceName.LastIndexOf('@');
        if (pos == -1)
            return sourceName.Trim();
        else return sourceName.Substring(pos + 1).Trim();
    }

    private static IntPtr CreateDnsServerList(string dnsAddress)
    {
        // IntPtr.Zero is passed to DnsQuery as pExtra, so no explicit server list is supplied.
        if (string.IsNullOrEmpty(dnsAddress))
            return IntPtr.Zero;

        // IPAddress.Parse throws on malformed text; an IPv6 address yields 16 bytes and is
        // rejected below.
        byte[] octects = IPAddress.Parse(dnsAddress).GetAddressBytes();
        if (octects.Length > 4)
            throw new Exception("Dns server must be IPv4 format!");

        uint ipAddress = 0;
        for (int i = 0; i < octects.Length; i++)
        {
            uint temp = octects[i];
            temp = temp << (8 * i);
            ipAddress += temp;
        }

        // The buffer holds a count of 1 at offset 0 and the packed address at offset 4; QueryMx
        // frees it with FreeHGlobal.
        IntPtr ptr = Marshal.AllocHGlobal(128);

        Marshal.WriteInt32(ptr, 0, 1);
        Marshal.WriteInt32(ptr, 4, (int)ipAddress);

        return ptr;
    }


    private static MxRecord ReadRecord(IntPtr pCurrent, out IntPtr pNext)
    {
        MxRecord record = null;
        // An 8-byte pointer selects the 64-bit record layout; otherwise the 32-bit offsets are
        // used.
        if (IntPtr.Size == Marshal.SizeOf(typeof(long)))
        {
            DnsRecordHeader64 header = (DnsRecordHeader64)Marshal.PtrToStructure(pCurrent, typeof(DnsRecordHeader64));
            // Only MX and CNAME records produce a result. Any other type returns null, which
            // ReadRecords skips, but Next is still followed.
            if (header.RecordType == (short)DnsRecordType.Mx)
            {
                DnsRecord64 mx = (DnsRecord64)Marshal.PtrToStructure(pCurrent, typeof(DnsRecord64));
                record = new MxRecord(Marshal.PtrToStringAuto(mx.ExchangeName), mx.Preference);
            }
            else if (header.RecordType == (short)DnsRecordType.CName)
            {
                // A CNAME gets preference 10000 and IsAlias, so after sorting it follows every MX
                // record whose preference is below 10000.
                record = new MxRecord(Marshal.PtrToStringAuto(((DnsRecord64)Marshal.PtrToStructure(pCurrent, typeof(DnsRecord64))).CanonicalName), 10000);
                record.IsAlias = true;
            }
            pNext = header.Next;

        }
        else
        {
            DnsRecordHeader32 header = (DnsRecordHeader32)Marshal.PtrToStructure(pCurrent, typeof(DnsRecordHeader32));

            if (header.RecordType == (short)DnsRecordType.Mx)
            {
                DnsRecord32 mx = (DnsRecord32)Marshal.PtrToStructure(pCurrent, typeof(DnsRecord32));
                record = new MxRecord(Marshal.PtrToStringAuto(mx.ExchangeName), mx.Preference);
            }
            else if (header.RecordType == (short)DnsRecordType.CName)
            {
                record = new MxRecord(Marshal.PtrToStringAuto(((DnsRecord32)Marshal.PtrToStructure(pCurrent, typeof(DnsRecord32))).CanonicalName), 10000);
                record.IsAlias = true;
            }

            pNext = header.Next;
        }
        return record;
    }

    private static MxRecord[] ReadRecords(IntPtr pQueryResultsSet)
    {
        List<MxRecord> list = new List<MxRecord>();
        IntPtr pCurrent = pQueryResultsSet;
        // Walks the native singly linked list until a zero Next pointer ends it.
        while (pCurrent != IntPtr.Zero)
        {
            IntPtr pNext;
            MxRecord record = ReadRecord(pCurrent, out pNext);
            if (record != null)
                list.Add(record);

            pCurrent = pNext;
        }
        // Ascending preference puts the most preferred exchanger first: preferences 20, 10 and a
        // CNAME end up as 10, 20, 10000.
        list.Sort((s, v) => s.Preference.CompareTo(v.Preference));
        // Freed only after every name has been read into a managed string, so the returned records
        // hold no native pointers.
        DnsRecordListFree(pQueryResultsSet, 1);
        return list.ToArray();
    }

    /// <summary>
    /// Header-only view of a record, read first so RecordType is known before the full layout is
    /// chosen; 8-byte pointers place RecordType at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader64
    {
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(8)]
        public IntPtr OwnerName;
        [FieldOffset(16)]
        public short RecordType;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader32
    {
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(4)]
        public IntPtr OwnerName;
        [FieldOffset(8)]
        public short RecordType;
    }

    /// <summary>
    /// Fields sharing offset 32 overlay one union of record data, read according to RecordType. For
    /// MX, ExchangeName sits at 32 and Preference follows the pointer at 40.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord64
    {
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(8)]
        public IntPtr OwnerName;
        [FieldOffset(16)]
        public short RecordType;
        [FieldOffset(18)]
        public short DataLength;
        [FieldOffset(20)]
        public uint Flags;
        [FieldOffset(24)]
        public uint Ttl;
        [FieldOffset(28)]
        public uint Reserved;
        [FieldOffset(32)]
        public uint DataValue;
        [FieldOffset(32)]
        public IntPtr CanonicalName;
        [FieldOffset(32)]
        public uint DataCount;
        [FieldOffset(36)]
        public IntPtr SecondaryName;
        [FieldOffset(32)]
        public IntPtr ExchangeName;
        [FieldOffset(40)]
        public ushort Preference;
        [FieldOffset(42)]
        public ushort Padding;
        [FieldOffset(32)]
        public IntPtr TargetName;
        [FieldOffset(40)]
        public short Priority;
        [FieldOffset(42)]
        public short Weight;
        [FieldOffset(44)]
        public short Port;
        [FieldOffset(46)]
        public short Reserved2;
    }

    /// <summary>
    /// Same union as DnsRecord64 but with 4-byte pointers, so record data starts at 24 and the MX
    /// Preference sits at 28.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord32
    {
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(4)]
        public IntPtr OwnerName;
        [FieldOffset(8)]
        public short RecordType;
        [FieldOffset(10)]
        public short DataLength;
        [FieldOffset(12)]
        public uint Flags;
        [FieldOffset(16)]
        public uint Ttl;
        [FieldOffset(20)]
        public uint Reserved;
        [FieldOffset(24)]
        public uint DataValue;
        [FieldOffset(24)]
        public IntPtr CanonicalName;
        [FieldOffset(24)]
        public uint DataCount;
        [FieldOffset(28)]
        public IntPtr SecondaryName;
        [FieldOffset(24)]
        public IntPtr ExchangeName;
        [FieldOffset(28)]
        public ushort Preference;
        [FieldOffset(30)]
        public ushort Padding;
        [FieldOffset(24)]
        public IntPtr TargetName;
        [FieldOffset(28)]
        public short Priority;
        [FieldOffset(30)]
        public short Weight;
        [FieldOffset(32)]
        public short Port;
        [FieldOffset(34)]
        public short Reserved2;
    }

    /// <summary>
    /// Only Success is compared in this class; other failures are passed on to DnsQueryException as
    /// raw codes.
    /// </summary>
    private enum DnsResponseCode : int
    {
        Success = 0,
        FormatError = 9001,
        ServerFailure = 9002,
        NameError = 9003,
        NotImplemented = 9004,
        Refused = 9005,
        YxDomain = 9006,
        YxRRSet = 9007,
        NxRRSet = 9008,
        NotAuth = 9009,
        NotZone = 9010,
        BadSig = 9016,
        BadKey = 9017,
        BadTime = 9018,
    }

    /// <summary>
    /// Flag values for the query; QueryMx passes Standard, which sets none of them.
    /// </summary>
    private enum DnsQueryOptions : int
    {
        AcceptTruncatedResponse = 1,
        BypassCache = 8,
        DontResetTtlValues = 1048576,
        NoHostsFile = 64,
        NoLocalName = 32,
        NoNetbt = 128,
        NoRecursion = 4,
        NoWireQuery = 16,
        Reserved = -16777216,
        ReturnMessage = 512,
        Standard = 0,
        TreatAsFqdn = 4096,
        UseTcpOnly = 2,
        WireOnly = 256,
    }

    /// <summary>
    /// Mx is the type requested, and Mx and CName are the types recognised while reading results.
    /// </summary>
    private enum DnsRecordType : int
    {
        A = 1,
        CName = 5,
        Mx = 15,
        Srv = 33,
    }
}
