/*
 * Declares a void callback type that receives one int, named percentage, which nothing here checks
 * against any range.
 */
namespace Interfaces
{
    public delegate void ProgressHandler(int percentage);
}
