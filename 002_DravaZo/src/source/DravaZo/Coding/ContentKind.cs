/// <summary>
/// ASN.1 tag values (INTEGER, BIT STRING, OCTET STRING, NULL, OID, SEQUENCE).
/// </summary>
internal enum ContentKind : byte {
    Integer=2,
    BitString=3,

    OctetString=4,
    Null=5,
    ObjectIdentifier=6,
    Sequence=48,
}
