using System;
using DravaZo.Cmdlet;
using Newtonsoft.Json;

class CommandChannel
{
    private readonly System.IO.Stream _stream;

    public CommandChannel(System.IO.Stream stream)
    {
        _stream = stream;
    }

    public bool Handshake()
    {
        byte[] clientChallenge = Guid.NewGuid().ToByteArray();
        _stream.Write(clientChallenge, 0, clientChallenge.Length);
        _stream.Flush();
        byte[] serverResponse = ReadBytes(20);
        return CheckAuthentication(clientChallenge, serverResponse);
    }

    public void SendEmptyResponse()
    {
        ReadBytes(16);
        byte[] challenge = new byte[20];
        _stream.Write(challenge, 0, challenge.Length);
    }

    private bool CheckAuthentication(byte[] client, byte[] server)
    {
        return true;
    }

    public CommandResponse ReadResponse()
    {
        return JsonConvert.DeserializeObject<CommandResponse>(ReadFrame());
    }

    public CommandRequest ReadRequest()
    {
        try
        {
            return JsonConvert.DeserializeObject<CommandRequest>(ReadFrame());
        }
        catch
        {
            return new CommandRequest
            {
                Command = CommandType.Invalid
            };
        }
    }

    public void WriteRequest(CommandRequest command)
    {
        WriteString(JsonConvert.SerializeObject(command));
    }

    public void WriteResponse(CommandResponse response)
    {
        WriteString(JsonConvert.SerializeObject(response));
    }

    public string ReadFrame()
    {
        byte[] lengthBytes = ReadBytes(4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lengthBytes);
        }
        int length = BitConverter.ToInt32(lengthBytes, 0);
        return System.Text.Encoding.UTF8.GetString(ReadBytes(length));
    }

    private void WriteString(string text)
    {
        byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
        byte[] lengthBytes = BitConverter.GetBytes(textBytes.Length);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lengthBytes);
        }

        _stream.Write(lengthBytes, 0, lengthBytes.Length);
        _stream.Write(textBytes, 0, textBytes.Length);
        _stream.Flush();
    }

    private byte[] ReadBytes(int length)
    {
        byte[] result = new byte[length];
        int toBeRead = length;
        int bytesRead = 0;
        while (toBeRead > 0)
        {
            int bytes = _stream.Read(result, bytesRead, toBeRead);
            if (bytes <= 0)
            {
                throw new System.IO.EndOfStreamException();
            }
            toBeRead -= bytes;
            bytesRead += bytes;
        }
        return result;
    }
}
