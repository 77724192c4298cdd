/*
 * Declares the callback signature that hands NetworkAddressReachableEventArgs to subscribers.
 */
namespace Ixvera.Ctlrsvc.Aa2.src
{
    public delegate void NetworkAddressReachableEventHandler(object sender, NetworkAddressReachableEventArgs e);
}
