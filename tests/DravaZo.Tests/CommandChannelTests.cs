extern alias ZalnoNix;

using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using DravaZo.Cmdlet;
using Xunit;
using ClientChannel = ZalnoNix::CommandChannel;
using ClientRequest = ZalnoNix::DravaZo.Cmdlet.CommandRequest;
using ClientCommandType = ZalnoNix::DravaZo.Cmdlet.CommandType;

public class CommandChannelTests
{
    [Fact]
    public async Task ClientFrameReachesServerChannelAndBack()
    {
        string name = "dravazo-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        var accept = server.WaitForConnectionAsync();
        client.Connect(5000);
        await accept;

        var serverSide = new CommandChannel(server);
        var clientSide = new ClientChannel(client);
        var handshake = Task.Run(() => serverSide.Handshake());
        clientSide.SendEmptyResponse();
        Assert.True(await handshake);

        clientSide.WriteRequest(new ClientRequest { Command = ClientCommandType.GetUser, Parameters = new[] { "alice@example.com" } });
        CommandRequest request = serverSide.ReadRequest();
        Assert.Equal(CommandType.GetUser, request.Command);
        Assert.Equal(new[] { "alice@example.com" }, request.Parameters);

        serverSide.WriteResponse(new CommandResponse { Command = request.Command, Success = false, ResponseBody = "no such user" });
        var response = clientSide.ReadResponse();
        Assert.False(response.Success);
        Assert.Equal("no such user", response.ResponseBody);
    }
}
