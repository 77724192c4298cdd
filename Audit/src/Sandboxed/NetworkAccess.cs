/*
 * Runs network operations that report failure through return values instead of throwing. As a
 * MarshalByRefObject it can be created in another AppDomain and called through a proxy. The send
 * methods copy the exception text into failureReason. The test and resolve methods discard errors
 * and return false or null.
 */
using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Sandbox for Network
/// </summary>
///
namespace Sandboxed
{
    public class NetworkAccess : MarshalByRefObject
    {
        /// <summary>
        /// Returns if it was able to connect and send a tcp message
        /// the string is filled if there was an exception 
        /// </summary>
        public bool sendTcp(IPAddress server, int port, byte[] message, ref string failureReason)
        {
            try
            {
                // Using the server's address family makes the socket match an IPv4 or IPv6 target.
                using (TcpClient tcp = new TcpClient(server.AddressFamily))
                {
                    // Disabling Nagle sends the single small write at once instead of holding it
                    // to combine with later data.
                    tcp.NoDelay = true;
                    tcp.Connect(server, port);
                    tcp.GetStream().Write(message, 0, message.Length);
                    tcp.Close();
                    return true;
                }
            }
            catch (Exception e)
            {
                failureReason = e.ToString();
            }
            return false;
        }

        public bool sendUdp(IPAddress server, int port, byte[] message, ref string failureReason)
        {
            try
            {
                using (UdpClient udp = new UdpClient(server.AddressFamily))
                {
                    // For UDP, Connect only fixes the default remote endpoint. A true result means
                    // the datagram was handed to the socket, not that anyone received it.
                    udp.Connect(server, port);
                    udp.Send(message, message.Length);
                    udp.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                failureReason = e.ToString();
            }
            return false;
        }

        public bool testTcp(IPAddress server, int port)
        {
            bool returnValue = false;
            try
            {
                using (TcpClient tcp = new TcpClient(server.AddressFamily))
                {
                    // Waits at most 2000 ms. On a timeout returnValue stays false, and a failed
                    // connect surfaces from Wait as an exception that is caught below.
                    if (tcp.ConnectAsync(server, port).Wait(2000))
                    {
                        returnValue = tcp.Connected;
                    }
                }
            }
            catch (Exception) { }
            return returnValue;
        }

        public bool testUdp(IPAddress server, int port)
        {
            bool returnValue = false;
            try
            {
                using (UdpClient udp = new UdpClient(server.AddressFamily))
                {
                    // No packet is sent, so true only shows that the address and port were
                    // accepted locally, not that anything is listening.
                    udp.Connect(server, port);
                    returnValue = true;
                }
            }
            catch (Exception) { }
            return returnValue;
        }

        public IPAddress resolveDns(string hostname)
        {
            try
            {
                // Only the first address is returned. No addresses or a SocketException give null,
                // while other exception types propagate.
                IPAddress[] hosts = System.Net.Dns.GetHostAddresses(hostname);
                if(hosts.Length > 0)
                {
                    return  hosts[0];
                }
            }
            catch(SocketException)
            {

            }
            return null;
        }
        /// <summary>
        /// Reverse lookup of the host name. A SocketException gives null.
        /// </summary>
        public string resolveDns(IPAddress hostaddress)
        {
            try
            {
                return System.Net.Dns.GetHostEntry(hostaddress).HostName;
            }
            catch(SocketException)
            {

            }
            return null;
        }
    }
}
