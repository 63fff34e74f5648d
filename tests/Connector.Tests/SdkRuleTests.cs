using Galmeza.Connector.ChangeDetection;
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using PELNERIX.Hosting.SystemInterface;

namespace Connector.Tests;

public class SdkRuleTests
{
    [Fact]
    public void DataObjectPathParsesAndPrintsTheFourParts()
    {
        var path = (DataObjectPath)"meal-planner/app/1/meal-planning";

        Assert.Equal(("meal-planner", "app", 1, "meal-planning"), (path.PartnerSystemCode, path.SystemInterfaceCode, path.SystemInterfaceVersion, path.DataObjectCode));
        Assert.Equal("meal-planner/app/1/meal-planning", path.ToString());
        Assert.Throws<ArgumentException>(() => new DataObjectPath("meal-planner/app/1/meal-planning/get-by-day"));
        // The version part must be a whole number, so "v1" is rejected.
        Assert.Throws<ArgumentException>(() => new DataObjectPath("meal-planner/app/v1/meal-planning"));
    }

    [Fact]
    public async Task SqliteChangeDetectorTellsNewChangedUnchangedAndDeletedApart()
    {
        // A fresh temporary directory keeps the stored hashes separate from other tests.
        var database = Path.Combine(Directory.CreateTempSubdirectory().FullName, "hashes");

        async Task<Dictionary<string, ChangeDetectionResultType>> Run(params (string Id, string Name)[] records)
        {
            // A new detector is built for each run over the same database file, so only accepted
            // and committed results carry over between runs.
            using var detector = new SqliteObjectChangeDetector(
                new SqliteOptions(database, "templates", o => (((string, string))o).Item2, o => (((string, string))o).Item1),
                NullLogger.Instance);
            var results = detector.DetectChanges(records.Cast<object>()).ToList();
            // Stored records that are missing from this run's input are reported as Deleted.
            results.AddRange(detector.InferDeletedObjectsFromChangeDetectedObjects());
            await detector.MarkChangeDetectedResultAsAcceptedAsync(results);
            await detector.CommitAsync();
            return results.ToDictionary(r => r.UniqueValue, r => r.Type);
        }

        Assert.All((await Run(("1", "a"), ("2", "b"), ("3", "c"))).Values, type => Assert.Equal(ChangeDetectionResultType.Created, type));
        var second = await Run(("1", "a"), ("2", "changed"));

        Assert.Equal(ChangeDetectionResultType.Unchanged, second["1"]);
        Assert.Equal(ChangeDetectionResultType.Updated, second["2"]);
        Assert.Equal(ChangeDetectionResultType.Deleted, second["3"]);
        // Record 3 is no longer reported: its deletion was accepted and committed in the second
        // run, so only the two remaining records come back, both Unchanged.
        Assert.Equal([ChangeDetectionResultType.Unchanged, ChangeDetectionResultType.Unchanged], (await Run(("1", "a"), ("2", "changed"))).Values);
    }
}
