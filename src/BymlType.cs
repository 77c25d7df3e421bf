/*
 * Byte-valued type codes for BYML nodes: two hash map kinds, string and binary kinds, three
 * container kinds, seven scalar kinds, and null.
 */
namespace BymlSharp;

public enum BymlType : byte
{
    None = 0x00,
    HashMap32 = 0x20,
    HashMap64 = 0x21,
    String = 0xa0,
    Binary = 0xa1,
    BinaryAligned = 0xa2,
    Array = 0xc0,
    Map = 0xc1,
    StringTable = 0xc2,
    Bool = 0xd0,
    Int = 0xd1,
    Float = 0xd2,
    UInt = 0xd3,
    Int64 = 0xd4,
    UInt64 = 0xd5,
    Double = 0xd6,
    Null = 0xff
}
