/// <summary>
/// ASN.1 tag values (INTEGER, BIT STRING, OCTET STRING, NULL, OID, SEQUENCE).
/// </summary>
internal enum ContentKind : byte {
    Code2=2,
    Code3=3,

    Code4=4,
    Code5=5,
    Code6=6,
    Code48=48,

    Integer=Code2,
    BitString=Code3,
    OctetString=Code4,
    Sequence=Code48,
}
