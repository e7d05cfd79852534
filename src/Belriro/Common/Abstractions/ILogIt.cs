/*
 * Defines a logging contract with six severity-named methods, each taking a single message string.
 */
using Belriro.Common.Managers;

namespace Belriro.Common.Abstractions;

public interface ILogIt
{
    public void Debug(string message);

    public void Info(string message);

    public void Message(string message);

    public void Warning(string message);

    public void Error(string message);

    public void Fatal(string message);
}
