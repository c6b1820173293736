/// <summary>
/// Two plain holders for byte arrays; SizedBlob also keeps a separate Length value.
/// </summary>
internal class SizedBlob
{

  public int Length { get; set; }


  public byte[] Bytes { get; set; }

}

internal class ByteBlob
{

  public byte[] Bytes { get; set; }
}
