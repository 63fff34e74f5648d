/*
 * Trigger kinds; only Workflow is defined, with explicit value 1.
 */
namespace PELNERIX.Hosting.CacheWriter
{
    public enum TriggerType
    {
        Workflow = 1
    }
}
