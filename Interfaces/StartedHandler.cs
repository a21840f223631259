/*
 * Declares a void callback type that receives only the sender object and no other data.
 */
namespace Interfaces
{
    public delegate void StartedHandler(object sender);
}
