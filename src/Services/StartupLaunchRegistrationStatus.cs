/*
 * Possible results of checking startup launch registration, including a path mismatch.
 */
namespace DrasaVex.Services;

public enum StartupLaunchRegistrationStatus
{
    NotRegistered,
    Registered,
    PathMismatch,
    Unavailable,
    Error
}
