using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static partial class DnsLookup {
    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int DnsQuery(string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree", ExactSpelling = true)]
    static extern void DnsRecordListFree(nint records, int freeType);

    /// <summary>
    /// Waits at most 8 seconds and then throws TimeoutException, but the query itself keeps running
    /// on its pool thread.
    /// </summary>
    public static async Task<string[]> ResolveNamesAsync(string hostName, CancellationToken cancellation) {
        return await Task.Run(() => QueryNames(hostName), cancellation).WaitAsync(TimeSpan.FromSeconds(8), cancellation);
    }

    /// <summary>
    /// Fields are laid out in declaration order, so keep their order and types unchanged.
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
