/*
 * Common contract for scan findings, each producing its own report message.
 */
namespace Core;

public interface IWarning
{
    string GetReportMessage();
}
