/*
 * Three-level logging contract; FileLogger implements it and Program logs through it.
 */
namespace Start
{
    public interface ILoggerInterface
    {
        void Info(string message);
        void Error(string message);
        void Warning(string message);
    }
}
