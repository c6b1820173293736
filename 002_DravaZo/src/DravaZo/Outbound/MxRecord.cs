/// <summary>
/// Mail exchanger entry: a host name and its preference, with IsAlias marking an entry built from a
/// CNAME target instead of an MX record.
/// </summary>
internal class MxRecord
{
    public MxRecord(string host, int prio) { Exchange = host; Preference = prio; }

    private string _Exchange;
    private int _Preference;
    private bool _IsAlias;
    public string Exchange { get { return _Exchange; } set { _Exchange = value; } }
    public int Preference { get { return _Preference; } set { _Preference = value; } }
    public bool IsAlias { get { return _IsAlias; } set { _IsAlias = value; } }
}
