/*
 * Single asynchronous entry point for requesting that the application exit.
 */
namespace DrasaVex.Services;

public interface IApplicationExitService
{
    Task RequestExitAsync();
}
