/*
 * Holds cache settings bound from configuration; each default applies when its key is absent from
 * the section.
 */
namespace Elladex.Cache;

public class CacheOptions
{
    public string InstanceName { get; set; } = "Elladex:";
    public int DefaultExpirationMinutes { get; set; } = 5;
    public int SoftTimeoutMinutes { get; set; } = 4;
    public int HardTimeoutHours { get; set; } = 1;
    public bool EnableBackplane { get; set; } = true;
    public string BackplaneChannelName { get; set; } = "Elladex:Cache:Backplane";
}
