using System.Net.Sockets;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Infrastructure;

public static class SocketHelper
{
    public static void TuneAccepted(TcpClient client, ProductionSettings production)
    {
        client.NoDelay = true;
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        if (production.RelayBufferSize > 0)
        {
            client.ReceiveBufferSize = production.RelayBufferSize;
            client.SendBufferSize = production.RelayBufferSize;
        }
    }
}
