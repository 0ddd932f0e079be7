/*
 * A page that rebuilds its language-dependent texts and data on demand; MainWindow calls Refresh
 * after a language switch.
 */
namespace LanveZa.BridaLio.Views;

public interface IRefreshable
{
    void Refresh();
}
