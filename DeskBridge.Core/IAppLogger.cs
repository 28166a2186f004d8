namespace DeskBridge.Core;

public interface IAppLogger
{
    void Info(string message);

    void Warning(string message);
}
