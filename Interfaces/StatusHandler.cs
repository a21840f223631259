/*
 * Declares a void callback type that passes two ints, category and code; their meanings aren't
 * defined here.
 */
namespace Interfaces
{
    public delegate void StatusHandler(int category, int code);
}
