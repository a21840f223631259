namespace Interfaces
{
    /// <summary>
    /// Marks a drive scheduler; its members are reached through the implementing class.
    /// </summary>
    public interface IScheduler
    {
    }
}
