// Stand-in for System.Management (WMI): the CIM property types, with the framework's values.
namespace System.Management
{
    public enum CimType
    {
        None = 0,
        SInt8 = 16,
        UInt8 = 17,
        SInt16 = 2,
        UInt16 = 18,
        SInt32 = 3,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21,
        Real32 = 4,
        Real64 = 5,
        Boolean = 11,
        String = 8,
        DateTime = 101,
        Reference = 102,
        Char16 = 103,
        Object = 13
    }
}
