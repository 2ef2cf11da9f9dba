/*
 * Looks up the MX records of a host through the native Windows DNS query API and returns the mail
 * exchange names. ResolveNamesAsync moves the blocking native query onto the thread pool and
 * bounds the wait with an eight-second timeout and the caller's token. QueryNames walks the native
 * linked list of records, reading each header through DnsRecordHeader. It then frees the list in a
 * finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static partial class DnsLookup {
    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int DnsQuery(string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree", ExactSpelling = true)]
    static extern void DnsRecordListFree(nint records, int freeType);

    public static async Task<string[]> ResolveNamesAsync(string hostName, CancellationToken cancellation) {
        // WaitAsync throws TimeoutException after 8 seconds, or throws on cancellation, but only
        // the await stops. The native query already running is not interrupted.
        return await Task.Run(() => QueryNames(hostName), cancellation).WaitAsync(TimeSpan.FromSeconds(8), cancellation);
    }

    /// <summary>
    /// Mail exchanges (MX records) of the host; a name with no records gives an empty list.
    /// </summary>
    static string[] QueryNames(string hostName) {
        // 15 is the standard DNS type code for MX records.
        const ushort mx = 15;
        // Any nonzero status, such as a name that does not exist, gives an empty array instead of
        // an exception.
        if (DnsQuery(hostName, mx, 0, 0, out var results, 0) != 0) return [];
        try {
            var names = new System.Collections.Generic.List<string>();
            for (var record = results; record != 0;) {
                var header = Marshal.PtrToStructure<DnsRecordHeader>(record);
                // The MX data (name pointer first) follows the header.
                if (header.Type == mx) names.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(record, Marshal.SizeOf<DnsRecordHeader>())) ?? string.Empty);
                // The list ends when Next is zero. Non-MX records, such as CNAMEs in the answer,
                // are skipped but still followed.
                record = header.Next;
            }
            return names.ToArray();
        }
        finally { DnsRecordListFree(results, 1); }
    }

    /// <summary>
    /// Field order and sizes set Marshal.SizeOf, which is the offset used to read the MX name
    /// pointer. Changing this struct moves where that pointer is read.
    /// </summary>
    struct DnsRecordHeader {
        public nint Next;
        public nint Name;
        public ushort Type;
        public ushort DataLength;
        public uint Flags;
        public uint Ttl;
        public uint Reserved;
    }
}
