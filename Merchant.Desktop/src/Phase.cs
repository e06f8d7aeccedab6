/*
 * Declares two enums: Phase lists six app states, and Tab lists four tabs.
 */
namespace Merchant.Desktop
{
    public enum Phase { Loading, Server, Unreachable, SignIn, NoPlaces, Workspace }

    public enum Tab { Orders, Menu, Sales, Settings }
}
