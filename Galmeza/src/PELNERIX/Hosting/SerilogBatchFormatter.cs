/*
 * Wraps a batch of already-serialized log events in one JSON object of the form
 * {"events":[e1,e2]}, skipping blank events and writing nothing for an empty batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog.Sinks.Http;

namespace PELNERIX.Hosting;

public class SerilogBatchFormatter : IBatchFormatter
{
    public void Format(IEnumerable<string> logEvents, TextWriter output)
    {
        if (logEvents == null)
            throw new ArgumentNullException("logEvents");
        if (output == null)
            throw new ArgumentNullException("output");

        if (!logEvents.Any())
            return;

        output.Write("{\"events\":[");
            
        // Empty before the first written event and a comma after it, so skipped blank events never
        // leave a stray comma.
        var delimStart = string.Empty;
        foreach (var @event in logEvents)
        {
            if (string.IsNullOrWhiteSpace(@event))
                continue;

            output.Write(delimStart);
            output.Write(@event);
            delimStart = ",";
        }

        output.Write("]}");
    }
}
