/*
 * Holds one named RustDesk server profile: the rendezvous, relay and API addresses plus the public
 * key, as read from or written to the profile file.
 */
namespace RustDeskConfChg;

public sealed class GatewayConfig
{
    public string Name { get; set; } = "";

    public string RendezvousServer { get; set; } = "";

    public string RelayServer { get; set; } = "";

    public string ApiServer { get; set; } = "";

    public string Key { get; set; } = "";

    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RendezvousServer))
                return Name;

            // A profile named "Backup" with rendezvous "hbbs:21116" displays as "Backup
            // [hbbs:21116]"; with a blank rendezvous only the name shows.
            return Name + " [" + RendezvousServer + "]";
        }
    }

    public GatewayConfig Clone()
    {
        return new GatewayConfig
        {
            Name = Name,
            RendezvousServer = RendezvousServer,
            RelayServer = RelayServer,
            ApiServer = ApiServer,
            Key = Key
        };
    }

    public override string ToString()
    {
        return DisplayName;
    }
}
