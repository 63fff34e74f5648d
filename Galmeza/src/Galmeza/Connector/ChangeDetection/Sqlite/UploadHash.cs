/*
 * Persisted record that pairs a type name and object identifier with a stored hash and a per-run
 * change flag.
 */
namespace Galmeza.Connector.ChangeDetection.Sqlite;

public class UploadHash
{
    public int Id { get; set; }

    public string TypeName { get; set; }

    public string ObjectIdentifier { get; set; }

    public string Hash { get; set; }

    public bool WasChangeDetectedThisRun { get; set; }
}
