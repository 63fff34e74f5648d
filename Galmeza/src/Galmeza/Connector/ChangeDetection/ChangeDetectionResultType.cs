/*
 * Names the four outcomes change detection can report for one object.
 */
namespace Galmeza.Connector.ChangeDetection;

public enum ChangeDetectionResultType
{
    Unchanged = 0,
    Created = 1,
    Updated = 2,
    Deleted = 3,
}
