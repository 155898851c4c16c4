namespace SymeTo.Examwork
{
    // <summary>
    // The type of resource.
    // </summary>
    public enum ResourceType
    {
        Any = 0,
        Disk = 1,
        Print = 2,
        /// <summary>
        /// The value is 8, so 3 to 7 have no member.
        /// </summary>
        Reserved = 8,
    }

    // <summary>
    // This flag specifies the scope of the enumeration. 
    // </summary>
    public enum ResourceScope
    {
        /// <summary>
        /// Starts at 1, so default(ResourceScope) has no named member.
        /// </summary>
        Connected = 1,
        GlobalNetwork = 2,
        Remembered = 3,
        Recent = 4,
        Context = 5,
    }

    // <summary>
    // Attributes of the resource.
    // </summary>
    public enum ResourceDisplaytype
    {
        Generic = 0,
        Domain = 0x01,
        Server = 0x02,
        Share = 0x03,
        File = 0x04,
        Group = 0x05,
        Network = 0x06,
        Root = 0x07,
        Shareadmin = 0x08,
        Directory = 0x09,
        Tree = 0x0a,
        Ndscontainer = 0x0b,
    }
}
