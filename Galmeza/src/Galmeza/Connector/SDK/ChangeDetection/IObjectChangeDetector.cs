/*
 * A disposable change detector with members to initialize, detect changes in an untyped input
 * sequence, infer deleted objects, mark results accepted and commit asynchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galmeza.Connector.SDK.ChangeDetection;
public interface IObjectChangeDetector : IDisposable
{
    void Initialize();

    IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects);

    IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects();

    Task MarkChangeDetectedResultAsAcceptedAsync(IEnumerable<ChangeDetectionResult> changeDetectionResults);

    Task CommitAsync();
}
