/*
 * Tray notifications bound to an icon identifier through Attach and Detach, and shown with a title
 * and message.
 */
namespace DrasaVex.Services.Notifications;

public interface ITrayNotificationService
{
    void Attach(int iconId);
    void Detach();
    void Show(string title, string message);
}
