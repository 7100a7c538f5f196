// Stand-in for the game's ZNetPeer, ZRpc and ISocket: a connected peer with its id, name, character and socket host name.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public ZRpc m_rpc;

    internal ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_rpc = new ZRpc(new ZSocket(hostName));
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;

    internal ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }
}

public interface ISocket
{
    string GetHostName();
}

internal sealed class ZSocket : ISocket
{
    private readonly string m_hostName;

    internal ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}
