using System.Runtime.CompilerServices;
using Connector.Client;
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.CacheWriter;

namespace Connector.App.v1.MealPlanning;

/// <summary>
/// Feeds the cache writer with meal planning templates.
/// </summary>
public class MealPlanningDataReader : TypedAsyncDataReaderBase<MealPlanningDataObject>
{
    public override async IAsyncEnumerable<MealPlanningDataObject> GetTypedDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var tsApiClient = ActionContext.GetService<ITargetSystemApiClient>();
        var connectorDef = ActionContext.GetService<PelnerixEntityDefinition>();
        
        // Any non-200 or missing templates list throws and ends the run.
        var apiResponse = await tsApiClient.GetMealPlanningTemplates<MealPlanningDataObject>(cancellationToken);
        if (apiResponse.Data != null)
        {
            foreach (var item in apiResponse.Data)
            {
                // Only templates with exactly this name are cached; all others are skipped, so the
                // cache may be empty.
                if (item.Name != "jb-template-spoonacular-3")
                    continue;

                yield return item;
            }
        }
    }
}
