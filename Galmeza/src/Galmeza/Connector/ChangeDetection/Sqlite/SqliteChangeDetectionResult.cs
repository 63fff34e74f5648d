/*
 * A change-detection result for the SQLite detector that adds two values to the base result:
 * whether the object is tracked, and an integer hash identifying the detector instance that
 * produced it.
 */
using Galmeza.Connector.SDK.ChangeDetection;

namespace Galmeza.Connector.ChangeDetection.Sqlite;

public class SqliteChangeDetectionResult : ChangeDetectionResult
{
    public bool IsTracked { get; }

    public int ChangeDetectorInstanceHash { get; }
    
    public SqliteChangeDetectionResult(object obj, string uniqueValue, ChangeDetectionResultType type, 
        bool isTracked, int changeDetectorInstanceHash) : base(obj, uniqueValue, type)
    {
        IsTracked = isTracked;
        ChangeDetectorInstanceHash = changeDetectorInstanceHash;
    }
}
