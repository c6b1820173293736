using System.Text;
using System.Threading.Tasks;
using DravaZo.Mime;

/// <summary>
/// The members InboundConnector calls on an inbound session, its dialog log and its DATA path outside test mode.
/// </summary>
internal partial class SmtpSession
{
    private SmtpSessionLogger dialog = new SmtpSessionLogger(0);

    public Task Start()
    {
        return RunSessionAsync();
    }

    public string GetId()
    {
        lock (dialog)
        {
            return Encoding.UTF8.GetString(dialog.Result);
        }
    }

    public void GetStat(string[] arguments)
    {
        if (connection.RemoteEndPoint.Address.ToString() == arguments[0])
        {
            connection.Close();
        }
    }

    public void ResetStat()
    {
        connection.Close();
    }

    private void LogDialog(string text, bool sent)
    {
        lock (dialog)
        {
            if (sent)
            {
                dialog.LogSend(text);
            }
            else
            {
                dialog.LogReceive(text);
            }
        }
    }

    private async Task<bool> StoreMessageBodyAsync()
    {
        ByteBuffer line;
        do
        {
            line = await connection.ReadLineAsync();
            receivedBytes += line.Length;
        }
        while (!IsEndOfData(line));

        await SendResponseAsync("451 4.3.0 Message store is not available\r\n");

        mailItem = new MailItem();
        mailItem.OriginatingDomain = clientDomain;
        mailItem.OriginatingEndpoint = connection.RemoteEndPoint;
        return true;
    }
}
