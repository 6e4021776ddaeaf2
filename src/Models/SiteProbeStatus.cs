/*
 * States of a site probe, from idle through checking to its outcome.
 */
namespace DrasaVex.Models;

public enum SiteProbeStatus
{
    Idle,
    Checking,
    Connected,
    Failed,
    Disconnected
}
