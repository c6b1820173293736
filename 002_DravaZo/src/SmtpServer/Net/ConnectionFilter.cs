/*
 * Keeps a numeric limit, set through the constructor, and answers whether a given IP endpoint may
 * connect.
 */
using System.Net;

class ConnectionFilter
{
    public int Threshold
    {
        get
        {
            return _limit;
        }
        set
        {
            _limit= value;
        }
    }

    /// <summary>
    /// The default of 5 is always overwritten, because the constructor assigns Threshold.
    /// </summary>
    private int _limit = 5;
    
    public ConnectionFilter(int limit)
    {
        Threshold = limit;
    }


    public bool CanConnect(IPEndPoint ip)
    {
        return false;
    }

    public void RecordRejection(IPEndPoint ip, string endPoint)
    {
        
    }
}
