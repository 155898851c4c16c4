/*
 * Fields keep the native NETRESOURCE order, which LayoutKind.Sequential preserves when an instance
 * is marshalled, so reordering, adding or removing a field breaks the native call.
 */
using System.Runtime.InteropServices;

namespace SymeTo.Examwork
{
    /// <summary>
    /// The NETRESOURCE that WNetAddConnection2 reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class NetResource
    {
        public ResourceScope Scope;
        public ResourceType ResourceType;
        public ResourceDisplaytype DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }
}
