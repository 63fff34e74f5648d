/*
 * Nine counters for one cache sync, splitting inserted, updated and deleted records each into
 * successful, failed and no-change outcomes; the class only stores them.
 */
namespace PELNERIX.Hosting.CacheWriter;

public class CacheSyncSummary
{
    public int SuccessfulInsertedRecords { get; set; }
    public int FailedInsertedRecords { get; set; }
    public int NoChangeInsertedRecords { get; set; }
    public int SuccessfulUpdatedRecords { get; set; }
    public int FailedUpdatedRecords { get; set; }
    public int NoChangeUpdatedRecords { get; set; }
    public int SuccessfulDeletedRecords { get; set; }
    public int FailedDeletedRecords { get; set; }
    public int NoChangeDeletedRecords { get; set; }
}
